using System;

namespace PelviTec;

/// <summary>
/// Provides <c>using</c> block for file logging.
/// </summary>
public sealed class LoggerScope : IDisposable
{
    /// <summary>
    /// Ensures StopLogging runs once per scope even if Dispose is called repeatedly.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="LoggerScope"/> class. Starts Logging.
    /// </summary>
    /// <param name="logFilePath">Base path of the log file</param>
    /// <param name="logTypeMask">Mask of the log types to be written</param>
    public LoggerScope(string logFilePath, SYSAFEN_FileLogger.LOGTYPE logTypeMask)
    {
        // Has no effect on path or mask when the logger was already initialised elsewhere.
        SYSAFEN_FileLogger.InitFileLogger(logFilePath, logTypeMask);
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            SYSAFEN_FileLogger.StopLogging();
            _disposed = true;
        }
    }
}
