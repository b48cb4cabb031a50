/*
 * Appends timestamped, tagged error lines to a per-day file in a Log folder under the app base
 * directory, and echoes each line to stderr.
 */
using System;
using System.IO;

namespace Mydb
{
    /// <summary>
    /// 日志：程序目录下 Log/yyyy-MM-dd.txt，同时写到标准错误
    /// </summary>
    public static class WriteLog
    {
        private static readonly object locker = new object();

        public static void AddErrorLog(string where, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + where + "] " + message;
            // One lock covers both writes, so lines from concurrent jobs stay whole and appear in
            // the same order on stderr and in the file.
            lock (locker)
            {
                Console.Error.WriteLine(line);
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".txt"), line + Environment.NewLine);
            }
        }

        public static void AddErrorLog(string where, Exception ex)
        {
            AddErrorLog(where, ex.ToString());
        }
    }
}
