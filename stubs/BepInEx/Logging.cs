// Stand-in for BepInEx's logging (log levels, log sources, console and LogOutput.log output).
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, object source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public object Source { get; }
    }

    public class ManualLogSource
    {
        private static readonly object FileLock = new object();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));

            // In BepInEx a log source only raises LogEvent and separate listeners write to console
            // and disk; this stub writes both itself, opening the file on every call.
            string line = $"[{level,-7}:{SourceName}] {data}";
            if ((level & Logger.ConsoleLevels) != 0)
                Console.Out.WriteLine(line);

            try
            {
                string root = Paths.BepInExRootPath;
                lock (FileLock)
                {
                    Directory.CreateDirectory(root);
                    File.AppendAllText(Path.Combine(root, "LogOutput.log"), line + Environment.NewLine);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static LogLevel ConsoleLevels = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
