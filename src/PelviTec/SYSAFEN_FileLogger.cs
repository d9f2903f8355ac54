using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace PelviTec;

/// <summary>
/// Static background file logger: Log only enqueues lines, and a single thread started by
/// InitFileLogger writes them to a timestamped file.
/// </summary>
public static class SYSAFEN_FileLogger
{
    [Flags]
    public enum LOGTYPE : int
    {
        NONE = 0,

        /// <summary>
        /// Bits start at 2, not 1, so value 1 is unused; ERROR is 2, INFO 4, up to SQL_EXECUTE at
        /// 256.
        /// </summary>
        ERROR = (2 << 0),

        INFO = (2 << 1),

        DEBUG_LEVEL_1 = (2 << 2),
        DEBUG_LEVEL_2 = (2 << 3),
        DEBUG_LEVEL_3 = (2 << 4),

        QTest = (2 << 5),
        DEBUG_LEVEL_TMP = (2 << 6),

        SQL_EXECUTE = (2 << 7),

        DEBUG_ALL = (DEBUG_LEVEL_1 | DEBUG_LEVEL_2 | DEBUG_LEVEL_3),
        /// <summary>
        /// ALL leaves out DEBUG_LEVEL_TMP, so that type is written only when it is set in the mask
        /// explicitly.
        /// </summary>
        ALL = (ERROR | INFO | DEBUG_LEVEL_1 | DEBUG_LEVEL_2 | DEBUG_LEVEL_3 | QTest | SQL_EXECUTE),
    }

    public static string _logFilePath = "";
    public static int _logTypeMask;

    public static bool _isLogging = false;       // Steuerung für den Logging-Prozess
    private static bool _isInit = false;
    private static ConcurrentQueue<string> _logQueue = new ConcurrentQueue<string>();  // Log-Nachrichten-Queue
    private static AutoResetEvent _logEvent = new AutoResetEvent(false);                // Event für neue Log-Nachrichten
    private static Thread _loggerThread;

    public static void InitFileLogger(string logFilePath, LOGTYPE logTypeMask)
    {
        // Only the first call takes effect; later calls keep the first path and mask, even with
        // different arguments.
        if (_isInit)
            return;

        _logTypeMask = (int)logTypeMask;
        // A base path of "run" yields a name such as run_20240101120000.log, so each start gets a
        // fresh file to the second.
        _logFilePath = logFilePath + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
        // Must be set before the thread starts, or its loop condition would be false at once and
        // it would stop immediately.
        _isLogging = true;

        // Hauptlogging-Thread starten
        _loggerThread = new Thread(() => ProcessLogQueue(_logFilePath))
        {
            IsBackground = true,
            Name = "SYSAFEN_FileLogger"
        };
        _loggerThread.Start();

        _isInit = true;
    }

    public static void Log(string message, LOGTYPE logType)
    {
        // Check if logger is initialized
        if (!_isInit)
            InitFileLogger("default", LOGTYPE.ALL);

        // Critical: check if logging is enabled
        if (!_isLogging)
            return;

        // Log only if the type is matching
        if ((_logTypeMask & (int)logType) != 0)
        {
            // The timestamp is taken here at enqueue time, not when the line is written.
            string logMessage = logType.ToString() + " " + DateTime.Now.ToString("yyyyMMddHHmmss") + " :" + message;
            _logQueue.Enqueue(logMessage);
            _logEvent.Set(); // Signal the logging thread
        }
    }

    private static void ProcessLogQueue(string logFilePath)
    {
        // Guard: ensure target directory exists (avoid Win32Exception deep inside logger thread without context)
        try
        {
            string fullPath = Path.GetFullPath(logFilePath);
            string dir = Path.GetDirectoryName(fullPath) ?? Environment.CurrentDirectory;
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

                // FileMode.Create truncates an existing file with the same name, such as from a
                // second start within the same second.
                using (var fileStream = new FileStream(logFilePath, FileMode.Create, FileAccess.Write))
            using (var writer = new StreamWriter(fileStream) { AutoFlush = true })
            {
                writer.WriteLine($"Logger started at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

                // Keeps running after StopLogging until the queue is drained, so messages enqueued
                // before the stop are still written.
                while (_isLogging || !_logQueue.IsEmpty)
                {
                    while (_logQueue.TryDequeue(out var message))
                    {
                        writer.WriteLine(message);
                    }

                    // The one-second timeout bounds the wait even if a Set signal is consumed
                    // before new messages arrive.
                    if (_isLogging)
                        _logEvent.WaitOne(1000);
                }

                writer.WriteLine($"Logger stopped at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            }
        }
        catch (Exception ex)
        {
            // Nobody drains the queue any more, so Log stops enqueuing.
            _isLogging = false;
            // Fallback: write raw error to a minimal temp file so production diag not fully lost
            try
            {
                // Any exception in the writer thread ends logging for the process; only this fixed
                // temp file records why.
                string fatalLogPath = Path.Combine(Path.GetTempPath(), "SYSAFEN_FileLogger_FATAL.log");
                string line = $"LOGGER_FATAL {DateTime.Now:yyyy-MM-dd HH:mm:ss} :: {ex}{Environment.NewLine}";
                File.AppendAllText(fatalLogPath, line, Encoding.UTF8);
            }
            catch { /* swallow */ }
        }
    }

    public static void StopLogging()
    {
        // Log checks this flag after initialization, so messages are dropped as soon as it is
        // false, even before the thread finishes.
        _isLogging = false;
        _logEvent.Set(); // Unblock the thread
        if (_loggerThread != null)
        {
            // Waits at most two seconds; a longer drain continues on the background thread, which
            // dies with the process.
            _loggerThread?.Join(2000); // Wait for thread to finish
        }
    }

    /// <summary>
    /// Creates a new <see cref="LoggerScope"/>, which provides a <c>using</c> block so that logging can be disabled.
    /// logging is disabled upon <see cref="IDisposable.Dispose"/> being called.
    /// </summary>
    public static LoggerScope CreateScope(string logFilePath, LOGTYPE logTypeMask)
    {
        return new LoggerScope(logFilePath, logTypeMask);
    }
}
