/*
 * Appends a process action, followed by its result serialized as camelCase YAML, to a per-day file
 * under the local application data folder. After each write it deletes files in that folder
 * created more than two months earlier. Write and cleanup errors are logged, not thrown. The
 * method is async void, so callers cannot await it or observe its failure.
 */
using Agent.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Modules.Processes;

public class ProcessLogger
{
    public static async void LogProcess(string action, StartProcessResult result)
    {
        var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Talmetia","Location Control System","Agent", "Processes");
        if (!Directory.Exists(logPath))
        {
            Directory.CreateDirectory(logPath);
        }

        // The date-based name groups all of a day's entries into one yyyy.MM.dd_processes.yaml
        // file, which is opened in append mode.
        var filename = DateTime.Now.ToString("yyyy.MM.dd");
        try
        {
            using (var sw = new StreamWriter(Path.Combine(logPath, filename + "_processes.yaml"),true))
            {
                sw.WriteLine(action);
                var serializer = new SerializerBuilder()
                    .WithNamingConvention(CamelCaseNamingConvention.Instance)
                    .Build();
                serializer.Serialize(sw, result);
                sw.WriteLine("");
                sw.Close();
            }
            CheckOlderLogs(logPath);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex.Message);
        }
    }

    public static void CheckOlderLogs(string logpath)
    {
        var files = Directory.GetFiles(logpath);
        foreach (var f in files)
        {
            var fileInfo = new FileInfo(f);
            // Age is judged by creation time, so a daily file is removed two calendar months after
            // it was created, whenever it was last written.
            if (fileInfo.CreationTime < DateTime.Now.AddMonths(-2)) fileInfo.Delete();
        }
    }
}
