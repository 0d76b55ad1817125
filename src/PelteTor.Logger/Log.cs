/*
 * Writes timestamped log lines, tagged with a level, to the console and appends them to a daily
 * file under the configured root path. One lock serializes all writers so lines do not interleave.
 * Failures while creating the folder or appending to the file are caught and ignored, and the
 * console copy still appears.
 */
using System;
using System.IO;

namespace PelteTor.Logger
{
    /// <summary>
    /// Writes to the console and to Log/yyyyMMdd.log under the root folder
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new object();

        public static void Info(string text)
        {
            Write("INFO", text);
        }

        public static void Error(string text)
        {
            Write("ERROR", text);
        }

        public static void Error(Exception ex)
        {
            // Joins the message, the inner exception's text and the stack trace with no
            // separators. A null InnerException adds nothing.
            Write("ERROR", ex.Message + ex.InnerException + ex.StackTrace);
        }

        private static void Write(string level, string text)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {text}";
            lock (_lock)
            {
                Console.WriteLine(line);
                try
                {
                    var dir = Common.mConfig.GetRootPath() + "/Log/";
                    Directory.CreateDirectory(dir);
                    // The file name is taken from a second DateTime.Now reading, so a line written
                    // just past midnight can carry the previous day's stamp yet go into the new
                    // day's file.
                    File.AppendAllText(dir + DateTime.Now.ToString("yyyyMMdd") + ".log", line + Environment.NewLine);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
