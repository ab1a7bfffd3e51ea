/*
 * Holds macro recording and playback state in two flags and one recording buffer. StartRecording
 * replaces the buffer, RecordAction appends copies of actions only while recording and not
 * playing, and StopRecording clears the flag and returns a copy. TryBeginPlayback and EndPlayback
 * bracket playback, and neither can begin while the other mode is active. Callers never receive or
 * hand in the buffer's own MacroAction objects.
 */
using NotepadPlusPlusClone.Models;

namespace NotepadPlusPlusClone.Services;

public sealed class MacroService : IMacroService
{
    private SavedMacro _recordingMacro = new SavedMacro();

    public bool IsRecording { get; private set; }

    public bool IsPlaying { get; private set; }

    /// <summary>
    /// Calling this while already recording discards the unsaved actions and starts fresh.
    /// </summary>
    public void StartRecording(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (IsPlaying)
        {
            throw new InvalidOperationException("Cannot start recording while playback is active.");
        }

        _recordingMacro = new SavedMacro
        {
            Name = name,
            Actions = new List<MacroAction>()
        };
        IsRecording = true;
    }

    public SavedMacro StopRecording()
    {
        if (!IsRecording)
        {
            throw new InvalidOperationException("Cannot stop recording because no recording is active.");
        }

        // The buffer is kept after stopping, so GetCurrentRecordingSnapshot still returns the last
        // recording.
        IsRecording = false;
        return CloneMacro(_recordingMacro);
    }

    public void RecordAction(MacroAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Actions are silently dropped during playback, so replayed steps never feed back into a
        // recording.
        if (!IsRecording || IsPlaying)
        {
            return;
        }

        _recordingMacro.Actions.Add(CloneAction(action));
    }

    /// <summary>
    /// Returns false instead of throwing when busy; a caller that gets true must call EndPlayback
    /// afterward.
    /// </summary>
    public bool TryBeginPlayback()
    {
        if (IsPlaying || IsRecording)
        {
            return false;
        }

        IsPlaying = true;
        return true;
    }

    public void EndPlayback()
    {
        IsPlaying = false;
    }

    public SavedMacro GetCurrentRecordingSnapshot()
    {
        return CloneMacro(_recordingMacro);
    }

    private static SavedMacro CloneMacro(SavedMacro source)
    {
        return new SavedMacro
        {
            Name = source.Name,
            Actions = source.Actions.Select(CloneAction).ToList()
        };
    }

    /// <summary>
    /// Copies fields one by one, so any field added to MacroAction must also be added here.
    /// </summary>
    private static MacroAction CloneAction(MacroAction source)
    {
        return new MacroAction
        {
            ActionType = source.ActionType,
            DocumentPath = source.DocumentPath,
            StringValue = source.StringValue,
            IntValue = source.IntValue,
            Offset = source.Offset,
            RemovedText = source.RemovedText,
            RemovalLength = source.RemovalLength,
            InsertedText = source.InsertedText
        };
    }
}
