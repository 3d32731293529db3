namespace NextVscLogging
{
    /// <summary>
    /// Receives every message sent through Log once registered with Log.AddLogger. Calls arrive
    /// while Log holds its lock, so an implementation that calls back into Log from another thread
    /// can deadlock.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Log a message with level Debug
        /// </summary>
        /// <param name="messageTemplate">Message template describing the event.</param>
        void Debug(string messageTemplate);

        /// <summary>
        /// Log a message with level Information
        /// </summary>
        /// <param name="messageTemplate">Message template describing the event.</param>
        void Information(string messageTemplate);

        /// <summary>
        /// Log a message with level Warning
        /// </summary>
        /// <param name="messageTemplate">Message template describing the event.</param>
        void Warning(string messageTemplate);

        /// <summary>
        /// Log a message with level Error
        /// </summary>
        /// <param name="messageTemplate">Message template describing the event.</param>
        void Error(string messageTemplate);

        /// <summary>
        /// Close and flush the logging buffer
        /// </summary>
        void CloseAndFlush();
    }
}
