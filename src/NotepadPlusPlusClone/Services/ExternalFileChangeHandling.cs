using System;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// None is the zero value, so an unset action does nothing.
/// </summary>
public enum ExternalFileChangeAction
{
    None,
    CaptureBaseline,
    SkipPreviouslyIgnoredVersion,
    ReloadFromDisk,
    PromptUser
}

/// <summary>
/// Logging seam the external-change-on-disk decision routes through instead of calling a
/// static logger directly, so the decision can be tested with a fake.
/// </summary>
public interface IAppLogger
{
    void LogInformation(string message);
    void LogWarning(string message);
    /// <summary>
    /// Takes the exception separately from the message, so callers log both.
    /// </summary>
    void LogError(Exception exception, string message);
}
