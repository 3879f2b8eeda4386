/*
 * A static console logger. Each public method tags its message with a level and hands it to Write,
 * which filters by level and prints the message with an optional time prefix.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace TordaVan.Helpers
{
    /// <summary>
    /// 日誌輔助類別：只寫出等級不低於 CurrentLevel 的訊息。
    /// </summary>
    public static class LogHelper
    {
        public enum LogLevel
        {
            Trace,
            Debug,
            Info,
            Warning,
            Error,
            /// <summary>
            /// None sits above every real level, so setting CurrentLevel to None silences all
            /// output.
            /// </summary>
            None
        }

        public static LogLevel CurrentLevel { get; set; } = LogLevel.Info;

        public static void Trace(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "")
        {
            // Only Trace adds the caller's file name and member, filled in at the call site by the
            // caller-info attributes. For a call from Load in Foo.cs, the line reads "Foo.cs:Load
            // message".
            Write(LogLevel.Trace, $"{Path.GetFileName(filePath)}:{memberName} {message}");
        }

        public static void Debug(string message)
        {
            Write(LogLevel.Debug, message);
        }

        /// <summary>
        /// withTime false writes the message without the time prefix (the caller adds its own).
        /// </summary>
        public static void Debug(string message, bool withTime)
        {
            Write(LogLevel.Debug, message, withTime);
        }

        public static void Info(string message)
        {
            Write(LogLevel.Info, message);
        }

        public static void Warning(string message)
        {
            Write(LogLevel.Warning, message);
        }

        public static void Error(string message)
        {
            Write(LogLevel.Error, message);
        }

        private static void Write(LogLevel level, string message, bool withTime = true)
        {
            // Levels compare by declaration order. With the default Info, Trace and Debug return
            // here, while Info, Warning and Error print.
            if (level < CurrentLevel)
            {
                return;
            }
            string time = withTime ? $"[{DateTime.Now:HH:mm:ss.fff}] " : string.Empty;
            Console.WriteLine($"{time}[{level}] {message}");
        }
    }
}
