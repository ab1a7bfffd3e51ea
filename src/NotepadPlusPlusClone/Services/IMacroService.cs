using NotepadPlusPlusClone.Models;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Records macro actions during recording and replays them during playback.
/// </summary>
public interface IMacroService
{
    bool IsRecording { get; }
    bool IsPlaying { get; }

    void StartRecording(string name);
    SavedMacro StopRecording();
    void RecordAction(MacroAction action);
    /// <summary>
    /// A false result means playback did not begin.
    /// </summary>
    bool TryBeginPlayback();
    void EndPlayback();
    SavedMacro GetCurrentRecordingSnapshot();
}
