namespace Shared.Debug
{
    /// <summary>
    /// Ordered by increasing verbosity: a message is written when its level is at most Log.Level.
    /// </summary>
    public enum LogLevel
    {
        Fatal,
        Error,
        Warn,
        Info,
        Debug,
        Trace
    }
}
