// Stand-in for the product maker's logging library: a static Logger for the plug-ins and a
// TextFileLogger that appends to <directory>\<identifier>.log, rolling it over at a size.
using System;
using System.IO;

namespace Evritra.Modern.Utilities.Services.Logging
{
    public static class Logger
    {
        public enum LogSeverity
        {
            Verbose = -1,
            Information = 0,
            Info = Information,
            Warning = 1,
            Error = 2,
            Critical = 3
        }

        private static TextFileLogger _logger;
        private static LogSeverity _minimumSeverity = LogSeverity.Information;

        public static bool IsLoggingEnabled { get; set; }

        public static DirectoryInfo LogDirectory
        {
            get
            {
                return new DirectoryInfo(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra", "Logs"));
            }
        }

        public static void Setup(LogSeverity minimumSeverity, string logIdentifier)
        {
            _minimumSeverity = minimumSeverity;
            _logger = new TextFileLogger(LogDirectory.FullName, logIdentifier, 3 * 1024);
        }

        public static void Log(LogSeverity severity, string format, params object[] args)
        {
            if (!IsLoggingEnabled || severity < _minimumSeverity)
                return;
            if (_logger == null)
                _logger = new TextFileLogger(LogDirectory.FullName, "Plugins", 3 * 1024);
            _logger.Log(severity, args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public class TextFileLogger
    {
        private readonly string _path;
        private readonly long _rollOverBytes;
        private static readonly object _lock = new object();

        public TextFileLogger(string logDirectory, string logIdentifier, int fileSizeRollOverKb)
        {
            Directory.CreateDirectory(logDirectory);
            _path = Path.Combine(logDirectory, logIdentifier + ".log");
            _rollOverBytes = fileSizeRollOverKb * 1024L;
        }

        public void Log(Logger.LogSeverity severity, string message)
        {
            lock (_lock)
            {
                var file = new FileInfo(_path);
                if (file.Exists && file.Length > _rollOverBytes)
                {
                    File.Copy(_path, _path + ".old", true);
                    File.Delete(_path);
                }
                File.AppendAllText(_path, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, severity, message, Environment.NewLine));
            }
        }
    }
}
