/*
 * Fans each log call out to every registered ILogger, in the order they were added, holding one
 * lock on the shared list so registration and dispatch never interleave. Messages logged before a
 * logger is added are not replayed to it.
 */
using System.Collections.Generic;

namespace NextVscLogging
{
    public static class Log
    {
        /// <summary>
        /// The list is also the lock object. A logger added twice receives each message twice.
        /// </summary>
        private static readonly List<ILogger> Loggers = new List<ILogger>();

        public static void AddLogger(ILogger logger)
        {
            lock (Loggers)
            {
                Loggers.Add(logger);
            }
        }

        public static void Debug(string messageTemplate)
        {
            lock (Loggers)
            {
                // An exception from one logger is not caught, so later loggers miss that message.
                Loggers.ForEach(l => l.Debug(messageTemplate));
            }
        }

        public static void Information(string messageTemplate)
        {
            lock (Loggers)
            {
                Loggers.ForEach(l => l.Information(messageTemplate));
            }
        }

        public static void Warning(string messageTemplate)
        {
            lock (Loggers)
            {
                Loggers.ForEach(l => l.Warning(messageTemplate));
            }
        }

        public static void Error(string messageTemplate)
        {
            lock (Loggers)
            {
                Loggers.ForEach(l => l.Error(messageTemplate));
            }
        }

        public static void CloseAndFlush()
        {
            lock (Loggers)
            {
                Loggers.ForEach(l => l.CloseAndFlush());
            }
        }
    }
}
