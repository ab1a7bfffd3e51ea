/*
 * Decides how to react to a file's on-disk write time through ordered checks, where the first
 * match wins; with no recorded baseline it only asks for one to be captured.
 */
namespace NotepadPlusPlusClone.Services;

public static class ExternalFileChangePolicy
{
    public static ExternalFileChangeAction Evaluate(
        DateTime? lastKnownWriteTimeUtc,
        DateTime? lastIgnoredWriteTimeUtc,
        DateTime onDiskWriteTimeUtc,
        bool autoReloadEnabled,
        bool isModified,
        bool promptUser)
    {
        if (!lastKnownWriteTimeUtc.HasValue)
        {
            return ExternalFileChangeAction.CaptureBaseline;
        }

        // Equal or older times are not treated as changes.
        if (onDiskWriteTimeUtc <= lastKnownWriteTimeUtc.Value)
        {
            return ExternalFileChangeAction.None;
        }

        // A version newer than the known one but not newer than one the user already dismissed is
        // skipped.
        if (lastIgnoredWriteTimeUtc.HasValue && onDiskWriteTimeUtc <= lastIgnoredWriteTimeUtc.Value)
        {
            return ExternalFileChangeAction.SkipPreviouslyIgnoredVersion;
        }

        // Auto-reload applies only when there are no unsaved edits; modified documents go on to
        // the prompt check.
        if (autoReloadEnabled && !isModified)
        {
            return ExternalFileChangeAction.ReloadFromDisk;
        }

        if (!promptUser)
        {
            return ExternalFileChangeAction.None;
        }

        return ExternalFileChangeAction.PromptUser;
    }
}
