/*
 * Tests MacroService's recording and playback state, and saving a macro through SettingsService.
 * Actions count only while recording, and recording and playback exclude each other. A stopped
 * macro round-trips through the settings file in a temporary folder.
 */
using NotepadPlusPlusClone.Models;
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Tests;

public class MacroServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("npp-macro-").FullName;
    private readonly MacroService _macros = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void RecordedMacro_IsSavedWithSettingsAndLoadsBack()
    {
        _macros.RecordAction(new MacroAction { ActionType = MacroActionType.Undo }); // not recording: ignored
        _macros.StartRecording("Last Macro");
        var typed = new MacroAction { ActionType = MacroActionType.TextChange, Offset = 4, InsertedText = "hi", RemovedText = "x", RemovalLength = 1 };
        _macros.RecordAction(typed);
        _macros.RecordAction(new MacroAction { ActionType = MacroActionType.GoToLine, IntValue = 7 });
        // The saved macro must still hold "hi" after this change, so the macro cannot keep a
        // reference to this object.
        typed.InsertedText = "changed later";
        // Playback cannot begin while a recording is in progress.
        Assert.False(_macros.TryBeginPlayback());
        var macro = _macros.StopRecording();

        // As MainViewModel.ToggleMacroRecording does: keep it in the settings and save them.
        var settings = new SettingsService(new AppLogger(), _dir);
        settings.CurrentSettings.SavedMacro = macro;
        settings.Save();
        // A second SettingsService on the same folder reads the file back, so the checks cover
        // what was persisted rather than the object in memory.
        var loaded = new SettingsService(new AppLogger(), _dir);
        loaded.Load();

        var saved = loaded.CurrentSettings.SavedMacro!;
        Assert.Equal("Last Macro", saved.Name);
        Assert.Equal([MacroActionType.TextChange, MacroActionType.GoToLine], saved.Actions.Select(a => a.ActionType));
        Assert.Equal(("hi", 4, "x", 1), (saved.Actions[0].InsertedText, saved.Actions[0].Offset, saved.Actions[0].RemovedText, saved.Actions[0].RemovalLength));
        Assert.Equal(7, saved.Actions[1].IntValue);
    }

    [Fact]
    public void Playback_BlocksRecording_AndStopWithoutRecordingThrows()
    {
        // Stopping when nothing is being recorded throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => _macros.StopRecording());

        Assert.True(_macros.TryBeginPlayback());
        // Only one playback may run at a time: the second TryBeginPlayback fails, and recording is
        // refused until EndPlayback.
        Assert.False(_macros.TryBeginPlayback());
        Assert.Throws<InvalidOperationException>(() => _macros.StartRecording("m"));
        _macros.EndPlayback();

        _macros.StartRecording("m");
        // A recording with no actions still yields a macro, with an empty action list.
        Assert.Empty(_macros.StopRecording().Actions);
    }
}
