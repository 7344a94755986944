/*
 * Gives static Error, Warn, Info and Debug calls that pass through one lazily created Logger. That
 * Logger prefixes the text with the local time and raises LogHandlers with the level as an int
 * from 1 (Error) to 4 (Debug). Output exists only if code subscribes through
 * GetInstance().LogHandlers; otherwise each message is dropped.
 */
using System;

namespace DGUSUtility.Common
{
    public enum LogLevel
    {
        Error = 1,
        Warn,
        Info,
        Debug,
    }

    public class LogEventArgs : EventArgs
    {
        public int Level
        {
            get;
            private set;
        }

        public string Text
        {
            get;
            private set;
        }

        public LogEventArgs(int level, string text)
        {
            Level = level;
            Text = text;
        }
    }

    public class Logger
    {
        public event EventHandler<LogEventArgs> LogHandlers;

        public Logger()
        {
        }

        private static Logger Instance = null;
        private static readonly object locker = new object();

        public static void Error(string text)
        {
            Logger instance = GetInstance();
            instance.Log((int)LogLevel.Error, text);
        }

        public static void Warn(string text)
        {
            Logger instance = GetInstance();
            instance.Log((int)LogLevel.Warn, text);
        }

        public static void Info(string text)
        {
            Logger instance = GetInstance();
            instance.Log((int)LogLevel.Info, text);
        }

        public static void Debug(string text)
        {
            Logger instance = GetInstance();
            instance.Log((int)LogLevel.Debug, text);
        }

        /// <summary>
        /// Double-checked creation: the first check skips the lock once the instance exists, and
        /// the second check stops two threads that both saw null from creating two loggers.
        /// </summary>
        public static Logger GetInstance()
        {
            if (Instance != null)
            {
                return Instance;
            }

            lock (locker)
            {
                if (Instance == null) 
                {
                    Instance = new Logger();
                }
            }

            return Instance;
        }

        private void Log(int level, string text)
        {
            DateTime dt = DateTime.Now;
            // The stamp reads year-month-day hour:minute:second. The year is unpadded, the other
            // fields are two digits, and the hour runs 0–23.
            string stampedText = string.Format("[{0}-{1}-{2} {3}:{4}:{5}] {6}",
                dt.Year, dt.Month.ToString("D2"), dt.Day.ToString("D2"),
                dt.Hour.ToString("D2"), dt.Minute.ToString("D2"), dt.Second.ToString("D2"),
                text);

            // With no subscribers nothing is raised, and the text is lost without error.
            if (LogHandlers != null)
            {
                LogHandlers(this, new LogEventArgs(level, stampedText));
            }
        }
    }
}
