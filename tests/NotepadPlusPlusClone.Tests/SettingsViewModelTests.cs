/*
 * Drives the settings view model the way the dialog would: load from an AppSettings, edit
 * properties, toggle file-type groups, add custom extensions, run Save, then write back. It shows
 * that loading canonicalizes values, theme changes go to the preview callback, group check boxes
 * are tri-state, and custom extensions are normalized and de-duplicated against built-in ones.
 */
using NotepadPlusPlusClone.Models;
using NotepadPlusPlusClone.ViewModels;

namespace NotepadPlusPlusClone.Tests;

public class SettingsViewModelTests
{
    [Fact]
    public void EditedPreferences_AreSavedBackToSettings()
    {
        var settings = new AppSettings { Theme = "dark", TabSize = 8, CustomFileExtensions = [".foo"] };
        var vm = new SettingsViewModel();
        vm.LoadFromSettings(settings);
        // Only .txt and .foo start associated, which leaves the Text Files group partly checked.
        vm.LoadFileAssociations(new HashSet<string>([".txt", ".foo"], StringComparer.OrdinalIgnoreCase), settings.CustomFileExtensions);
        Assert.Equal("Dark", vm.Theme);
        Assert.Equal(8, vm.TabSize);

        string? previewed = null;
        // The callback records the theme the moment Theme changes, before anything is saved.
        vm.ThemePreview = theme => previewed = theme;
        vm.Theme = "Light";
        vm.TabSize = 2;
        vm.WordWrapMode = WordWrapMode.On;
        vm.ShowLineNumbers = false;
        vm.AutoUpdateOnClose = false;
        var texts = vm.FileTypeGroups.Single(g => g.GroupName == "Text Files");
        // Null marks the tri-state "some entries checked" state; setting true checks every entry
        // in the group.
        Assert.Null(texts.IsChecked);
        texts.IsChecked = true;
        vm.FileTypeGroups.SelectMany(g => g.Entries).Single(e => e.Extension == ".cs").IsChecked = true;
        // Padding and uppercase are normalized, so this becomes ".bar".
        vm.NewCustomExtension = " BAR ";
        vm.AddCustomExtensionCommand.Execute(null);
        // "txt" is already a built-in extension, so it is not added to the custom list.
        vm.NewCustomExtension = "txt";
        vm.AddCustomExtensionCommand.Execute(null);
        vm.SaveCommand.Execute(null);

        Assert.True(vm.Saved);
        Assert.Equal("Light", previewed);
        vm.SaveToSettings(settings);
        Assert.Equal(("Light", 2, WordWrapMode.On, false, false),
            (settings.Theme, settings.TabSize, settings.WordWrapMode, settings.ShowLineNumbers, settings.AutoUpdateOnClose));
        Assert.Equal([".foo", ".bar"], vm.GetCustomExtensions());
        // Group entries come first in group order, then custom extensions in the order they were
        // added.
        Assert.Equal([".txt", ".log", ".nfo", ".cs", ".foo", ".bar"], vm.GetSelectedExtensions());
    }
}
