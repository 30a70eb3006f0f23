namespace PACE.Common.Logging
{
    /// <summary>
    /// The level a message is logged at; Logger writes it as the trace category.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Info
    }
}
