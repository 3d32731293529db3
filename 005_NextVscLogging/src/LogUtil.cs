/*
 * Finds the files in the NextVSC Log folder under the machine-wide application data directory and
 * deletes those not written for more than ten days.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NextVscLogging
{
    public static class LogUtil
    {
        public static IEnumerable<string> LogFiles()
        {
            string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NextVSC", "Log");
            if (!Directory.Exists(logDirectory))
            {
                // A missing folder gives an empty sequence, so cleanup does nothing.
                return Array.Empty<string>();
            }

            return Directory.EnumerateFiles(logDirectory);
        }

        public static void RemoveOldLogFiles()
        {
            try
            {
                foreach (string logFile in LogFiles())
                {
                    FileInfo fileInfo = new FileInfo(logFile);
                    // A file last written 11 days ago exceeds the 10-day span and is deleted.
                    if (fileInfo.Exists && (DateTime.UtcNow - fileInfo.LastWriteTimeUtc) > TimeSpan.FromDays(10))
                    {
                        fileInfo.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining deletions and goes only to loggers already
                // added.
                Log.Error("Could not remove old log files: " + ex.Message);
            }
        }
    }
}
