using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Lotr.Updater.Core.Logging
{
    /// <summary>How much a log line matters.</summary>
    public enum LogLevel
    {
        /// <summary>Low-level detail.</summary>
        Detail,
        /// <summary>Normal progress.</summary>
        Info,
        /// <summary>Something went wrong and was handled.</summary>
        Warn,
        /// <summary>Something failed.</summary>
        Error,
    }

    /// <summary>What start-up code needs of a log.</summary>
    public interface IUpdaterLog
    {
        /// <summary>Writes one line.</summary>
        void Write(LogLevel level, string message);
    }

    /// <summary>One line of the log, as written and as shown live.</summary>
    public sealed class LogLine
    {
        /// <summary>A line written now.</summary>
        public LogLine(DateTime time, LogLevel level, string text)
        {
            Time = time;
            Level = level;
            Text = text;
        }

        /// <summary>Local time of the line.</summary>
        public DateTime Time { get; }

        /// <summary>Its level.</summary>
        public LogLevel Level { get; }

        /// <summary>Its text.</summary>
        public string Text { get; }

        /// <summary>The display text: "HH:mm:ss LEVEL text".</summary>
        public override string ToString()
            => Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + Level.ToString().ToUpperInvariant().PadRight(6) + Text;
    }

    /// <summary>
    /// The updater's file log: one file a day in the log folder. Any thread may write; every line
    /// is also raised through <see cref="Line"/>.
    /// </summary>
    public class UpdaterLog : IUpdaterLog
    {
        private readonly object _gate = new object();

        /// <summary>A log writing into <paramref name="logDir"/>.</summary>
        public UpdaterLog(string logDir)
        {
            LogDir = logDir;
        }

        /// <summary>The folder of the log files.</summary>
        public string LogDir { get; }

        /// <summary>Raised for every line, on the thread that wrote it.</summary>
        public event Action<LogLine> Line;

        // A line goes into the file of its own day, even when it is written just after midnight.
        private string FileOf(DateTime day) => Path.Combine(LogDir, "updater-" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");

        /// <summary>Writes a detail line.</summary>
        public void Detail(string message) => Write(LogLevel.Detail, message);

        /// <summary>Writes an info line.</summary>
        public void Info(string message) => Write(LogLevel.Info, message);

        /// <summary>Writes a warning.</summary>
        public void Warn(string message) => Write(LogLevel.Warn, message);

        /// <summary>Writes an error.</summary>
        public void Error(string message) => Write(LogLevel.Error, message);

        /// <summary>Writes one line to the file and raises <see cref="Line"/>.</summary>
        public void Write(LogLevel level, string message)
        {
            var line = new LogLine(DateTime.Now, level, message ?? "");
            lock (_gate)
            {
                try
                {
                    Directory.CreateDirectory(LogDir);
                    File.AppendAllText(FileOf(line.Time), line.Time.ToString("yyyy-MM-dd ", CultureInfo.InvariantCulture) + line + Environment.NewLine, new UTF8Encoding(false));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A log that cannot be written must never stop the work it describes.
                }
            }
            Line?.Invoke(line);
        }

        /// <summary>Deletes log files last written more than <paramref name="days"/> days ago.</summary>
        public void Prune(int days)
        {
            var cutoff = DateTime.Now.AddDays(-days);
            lock (_gate)
            {
                if (!Directory.Exists(LogDir)) return;
                foreach (var f in Directory.GetFiles(LogDir, "*.log"))
                {
                    try { if (File.GetLastWriteTime(f) < cutoff) File.Delete(f); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
                }
            }
        }
    }
}
