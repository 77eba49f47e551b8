/*
 * Declares four log levels, Debug through Error, valued 0 to 3.
 */
namespace BroadcastClient.Services
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
