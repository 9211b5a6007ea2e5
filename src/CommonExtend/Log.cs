/*
 * Appends timestamped lines to a per-day text file under the application base directory, creating
 * the Log folder when it is missing.
 */
using System;
using System.IO;

namespace CommonExtend
{
    /// <summary>
    /// 文本日志：每天一个文件，放在程序目录的 Log 文件夹下
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// 当天日志文件的路径
        /// </summary>
        public static string LogFilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", DateTime.Now.ToString("yyyyMMdd") + ".log"); }
        }

        /// <summary>
        /// 追加一行带时间的日志
        /// </summary>
        public static void SaveLog(string title, string message)
        {
            // The lock serialises writes within this process so lines from concurrent threads do
            // not interleave; it does not coordinate other processes.
            lock (_lock)
            {
                string path = LogFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + title + "] " + message + Environment.NewLine);
            }
        }
    }
}
