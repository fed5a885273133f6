/*
 * Log sink for the profiler's Logger. OnLogEvent posts each message to the remote control and then
 * appends a timestamped, level-tagged line to profiler.log in Runtime.ReportFolder. Appends are
 * serialised by a lock.
 */
using System;
using System.IO;
using DALRORO.Profiler;
using DALRORO.Utility.Logging;
using DALRORO.Profiler.RemoteControl;

namespace DALRORO.Profiler
{
    internal static class RuntimeLogger
    {
		#region Members

        public static Logger Log = LogManager.Instance.CreateLogger("App");
        private static string s_LogFilename = "profiler.log";

        private static object s_LogEventLock = new object();

        private static bool s_IsInitialized = false;
        private static object s_IsInitializedLock = new object();

        internal static void OnLogEvent(LogLevel level, string message)
        {
            InitRuntimeLogger();

            // Post to remote control for dev time debugging
            try {
                // Errors posting to the remote control are swallowed, so they never stop the file
                // write.
                Runtime.RemoteControl.PostMessage(level, message);
            } catch {
            }

            // Serialises threads, so each row is appended whole.
            lock (s_LogEventLock) {
                
                string timestamp = DateTime.Now.ToString();
                string lvl;
                // Maps the level to a fixed tag; for example, Error gives "*ERROR", and any
                // unlisted level gives "[----]".
                switch (level)
                {
                    case LogLevel.Trace: lvl = "[trce]"; break;
                    case LogLevel.Info: lvl = "[info]"; break;
                    case LogLevel.Warning: lvl = "[WARN]"; break;
                    case LogLevel.Error: lvl = "*ERROR"; break;
                    default: lvl = "[----]"; break;
                }

                string logRow = string.Format("{0} {1}: {2}", timestamp, lvl, message);

                // Write to log file
                string dirname = Runtime.ReportFolder;

                try {
                    Directory.CreateDirectory(dirname);
                } catch {
                }
                // If the folder still does not exist, throws with the row that could not be
                // written appended to the message.
                if (!Directory.Exists(dirname)) {
                    string extra = "Cannot write to directory " + dirname;
                    try {
                        extra += ". Should have logged: " + logRow;
                    } catch {
                    }
                    throw new RuntimeException(extra);
                }
                string profilerlogFilePath = Path.Combine(dirname, s_LogFilename);
                // The file is opened, appended and closed for each row.
                using (TextWriter writer = File.AppendText(profilerlogFilePath)) {
                    writer.WriteLine(logRow);
                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// Double-checked flag: the unlocked test skips the lock once set. Its only effect is to
        /// set s_IsInitialized.
        /// </summary>
        public static void InitRuntimeLogger()
        {
            if (s_IsInitialized)
                return;

            lock (s_IsInitializedLock) {
                if (s_IsInitialized)
                    return;
                s_IsInitialized = true;
            }
        }


		#endregion

    }
}
