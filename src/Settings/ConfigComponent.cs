/*
 * Keeps one object in memory and mirrors it under a single key of a JSON file. Init loads the
 * object when the file exists and writes the default otherwise. Update rewrites the whole file so
 * that it holds only that key.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Agent.Modules.Settings;

/// <summary>
/// One object stored under a key of a JSON file.
/// </summary>
public class ConfigComponent<T>
{
    private readonly string _path;
    private readonly string _key;
    private T _item;

    public ConfigComponent(string folder, string fileName, string key)
    {
        _path = Path.Combine(folder, fileName);
        _key = key;
    }

    public void Init(T defaultItem)
    {
        // If the file lacks the key, the indexer gives null and the ToObject call throws.
        if (File.Exists(_path))
            _item = JObject.Parse(File.ReadAllText(_path))[_key].ToObject<T>();
        else
            Update(defaultItem);
    }

    public T Item() => _item;

    public void Update(T item)
    {
        _item = item;
        var json = new JObject { [_key] = JToken.FromObject(item) };
        File.WriteAllText(_path, json.ToString(Formatting.Indented));
    }
}
