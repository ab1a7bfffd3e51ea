/*
 * Every log call goes to System.Diagnostics.Trace. When a FileLogSink instance exists and has
 * verbose logging enabled, the call also goes to that sink with an INFO, WARN or ERROR tag.
 */
using System.Diagnostics;

namespace NotepadPlusPlusClone.Services;

public sealed class AppLogger : IAppLogger
{
    public void LogInformation(string message)
    {
        Trace.TraceInformation(message);
        var sink = FileLogSink.Instance;
        if (sink is not null && sink.IsVerboseEnabled)
        {
            sink.Write("INFO", message);
        }
    }

    public void LogWarning(string message)
    {
        Trace.TraceWarning(message);
        var sink = FileLogSink.Instance;
        if (sink is not null && sink.IsVerboseEnabled)
        {
            sink.Write("WARN", message);
        }
    }

    public void LogError(Exception exception, string message)
    {
        // The exception's ToString text follows the message on a new line, so Trace and the sink
        // both get one combined entry.
        var formatted = $"{message}{Environment.NewLine}{exception}";
        Trace.TraceError(formatted);
        var sink = FileLogSink.Instance;
        if (sink is not null && sink.IsVerboseEnabled)
        {
            sink.Write("ERROR", formatted);
        }
    }
}
