/*
 * The outcome of an operation: a success flag, a message and a typed result.
 */
namespace HTTPProtocol.Helpers;

public class TResult<T>
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public T Result { get; set; }
}
