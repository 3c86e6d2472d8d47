/*
 * The descriptor after a start, stop or restart, with an error code and text.
 */
namespace Agent.Models;

public class StartProcessResult
{
    public ProcessDescriptor ProcessDescriptor { get; set; }
    public StartProcessError Error { get; set; }
    public string ErrorText { get; set; }
}
