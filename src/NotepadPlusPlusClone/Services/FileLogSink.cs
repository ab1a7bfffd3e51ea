/*
 * Appends timestamped lines to a log file, with one lock guarding all state. Write records lines
 * only while verbose logging is on and no earlier write has failed. A failed write stops further
 * Write calls until SetEnabled(true) is called. The first Write that finds the file at or above
 * the size limit raises LogFileTooLarge once, until ResetSizeWarningRaised is called. WriteFatal
 * writes regardless of both flags.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace NotepadPlusPlusClone.Services;

public sealed class FileLogSink
{
    private readonly string _logFilePath;
    private readonly string _logFolderPath;
    private readonly long _maxFileSizeBytes;
    private readonly object _lock = new();
    private bool _verboseEnabled;
    /// <summary>
    /// Set by WriteLineCore on any write error and cleared only by SetEnabled(true).
    /// </summary>
    private bool _writeFailed;
    /// <summary>
    /// Keeps LogFileTooLarge to one event until ResetSizeWarningRaised is called.
    /// </summary>
    private bool _sizeWarningRaisedThisSession;

    public const long DefaultMaxFileSizeBytes = 5 * 1024 * 1024; // 5 MB

    public static FileLogSink? Instance { get; set; }

    public bool IsVerboseEnabled => _verboseEnabled;

    public FileLogSink(string logFilePath, long maxFileSizeBytes = DefaultMaxFileSizeBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logFilePath);
        _logFilePath = logFilePath;
        // The full-path fallback applies only when the first call returns null, as for a root
        // path; a bare file name yields an empty folder path.
        _logFolderPath = Path.GetDirectoryName(logFilePath)
            ?? Path.GetDirectoryName(Path.GetFullPath(logFilePath))
            ?? string.Empty;
        // Zero or negative limits fall back to 5 MB.
        _maxFileSizeBytes = maxFileSizeBytes > 0 ? maxFileSizeBytes : DefaultMaxFileSizeBytes;
    }

    public event EventHandler? LogFileTooLarge;

    public void SetEnabled(bool enabled)
    {
        lock (_lock)
        {
            _verboseEnabled = enabled;
            if (enabled)
            {
                // Re-enabling clears the failure flag, so logging tries again and the file is
                // created at once.
                _writeFailed = false;
                EnsureLogFileExistsCore();
            }
        }
    }

    public string GetLogFolderPath() => _logFolderPath;

    public string GetLogFilePath() => _logFilePath;

    /// <summary>
    /// Returns 0 for a missing file or on error; Write calls this while holding the lock.
    /// </summary>
    public long GetLogFileSizeBytes()
    {
        try
        {
            if (File.Exists(_logFilePath))
            {
                return new FileInfo(_logFilePath).Length;
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"FileLogSink: failed to get log file size for '{_logFilePath}': {ex}");
        }

        return 0;
    }

    public void Write(string level, string message)
    {
        var raiseSizeWarning = false;

        lock (_lock)
        {
            if (!_verboseEnabled || _writeFailed)
            {
                return;
            }

            // The size is checked before this line is appended, and the warning does not stop the
            // write: at the 5 MB default, a 5 MB file raises the event once and still grows.
            if (GetLogFileSizeBytes() >= _maxFileSizeBytes &&
                !_sizeWarningRaisedThisSession)
            {
                _sizeWarningRaisedThisSession = true;
                raiseSizeWarning = true;
            }

            WriteLineCore($"[{level}] {message}");
        }

        // The event is raised after the lock is released, so handlers do not run while holding it.
        if (raiseSizeWarning)
        {
            LogFileTooLarge?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Ignores the verbose and failure flags, but a failure here still sets _writeFailed.
    /// </summary>
    public void WriteFatal(string message)
    {
        lock (_lock)
        {
            WriteLineCore($"[FATAL] {message}");
        }
    }

    public void DeleteLogFile()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(_logFilePath))
                {
                    File.Delete(_logFilePath);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"FileLogSink: could not delete log file '{_logFilePath}': {ex}");
            }
        }
    }

    /// <summary>
    /// DeleteLogFile takes the same lock again, which works because C# locks are re-entrant on the
    /// same thread.
    /// </summary>
    public void DisableAndDeleteLog()
    {
        lock (_lock)
        {
            _verboseEnabled = false;
            DeleteLogFile();
        }
    }

    public void ResetSizeWarningRaised()
    {
        lock (_lock)
        {
            _sizeWarningRaisedThisSession = false;
        }
    }

    private void WriteLineCore(string line)
    {
        // UTC timestamp with milliseconds, formatted with the invariant culture so it does not
        // vary by locale.
        var ts = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        var formatted = $"[{ts}] {line}{Environment.NewLine}";
        try
        {
            // Recreates the folder and file on every write, so a deleted log reappears on the next
            // line.
            EnsureLogFileExistsCore();
            File.AppendAllText(_logFilePath, formatted, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            _writeFailed = true;
            Trace.TraceWarning($"FileLogSink: write failed, disabling file logging: {ex}");
        }
    }

    private void EnsureLogFileExistsCore()
    {
        try
        {
            var dir = Path.GetDirectoryName(_logFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            if (!File.Exists(_logFilePath))
            {
                // Creates an empty file; OpenOrCreate with ReadWrite sharing does not fail if the
                // file appears between the existence check and this call.
                using var _ = new FileStream(_logFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
            }
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"FileLogSink: failed to ensure log file exists at '{_logFilePath}': {ex}");
        }
    }
}
