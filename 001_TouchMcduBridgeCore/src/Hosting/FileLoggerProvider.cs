/*
 * Sends Microsoft.Extensions.Logging output to one file per local calendar day. Old files are
 * pruned once, in the constructor. Each logger from CreateLogger formats a line with the short
 * category name and hands it to Write. All loggers share the provider's single writer and lock, so
 * lines written from different threads don't interleave.
 */
using Microsoft.Extensions.Logging;

namespace TouchMcdu.Bridge.Core.Hosting;

// Routes Microsoft.Extensions.Logging to a file that is rolled once a day, keeping only the last few days.
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _directory;
    private readonly object _gate = new();
    private StreamWriter _writer;
    private string _currentFile;

    /// <param name="directory">The folder the log files are written to.</param>
    /// <param name="retainDays">Existing files beyond this many are deleted, so the folder can't grow forever.</param>
    public FileLoggerProvider(string directory, int retainDays = 7)
    {
        _directory = directory;
        Directory.CreateDirectory(directory);
        // The fixed-width yyyyMMdd in the names puts them in date order, and SkipLast keeps the
        // newest retainDays. With 10 files and the default of 7, the 3 oldest are deleted. Pruning
        // happens only here, not when the day changes.
        foreach (string old in Directory.GetFiles(directory, "bridge-*.log").Order().SkipLast(retainDays))
        {
            try { File.Delete(old); }
            catch (IOException) { /* still in use or already gone: leave it */ }
        }
    }

    public ILogger CreateLogger(string categoryName) => new Logger(this, ShortName(categoryName));

    internal void Write(string line)
    {
        lock (_gate)
        {
            // The name is worked out again on every write, so the first line after midnight closes
            // the old writer and opens the new day's file.
            string file = Path.Combine(_directory, $"bridge-{DateTime.Now:yyyyMMdd}.log");
            if (file != _currentFile)
            {
                _writer?.Dispose();
                // Append continues a file left by an earlier run that same day. ReadWrite sharing
                // lets others open the file while it's being written, and AutoFlush pushes each
                // line out straight away.
                _writer = new StreamWriter(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), System.Text.Encoding.UTF8)
                {
                    AutoFlush = true,
                };
                _currentFile = file;
            }
            _writer.WriteLine(line);
        }
    }

    public void Dispose()
    {
        lock (_gate)
            _writer?.Dispose();
    }

    // Only the last part of the category name is logged.
    internal static string ShortName(string category) => category[(category.LastIndexOf('.') + 1)..];

    /// <summary>
    /// Gives lines such as "14:03:07.250 INF Worker: started", with the exception's text on the
    /// lines after it.
    /// </summary>
    internal static string Format(LogLevel level, string category, string message, Exception exception) =>
        $"{DateTime.Now:HH:mm:ss.fff} {Level(level)} {category}: {message}" +
        (exception == null ? "" : $"{Environment.NewLine}{exception}");

    /// <summary>
    /// LogLevel.None and any unknown value get three spaces, which keeps the column width.
    /// </summary>
    private static string Level(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "WRN",
        LogLevel.Error => "ERR",
        LogLevel.Critical => "CRT",
        _ => "   ",
    };

    private sealed class Logger(FileLoggerProvider owner, string category) : ILogger
    {
        /// <summary>
        /// Scopes are ignored, so no scope state ever reaches the file.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        // Information and up.
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // The check is repeated here because callers may call Log without asking IsEnabled
            // first, and it means the formatter only runs for lines that will be written.
            if (IsEnabled(logLevel))
                owner.Write(Format(logLevel, category, formatter(state, exception), exception));
        }
    }
}
