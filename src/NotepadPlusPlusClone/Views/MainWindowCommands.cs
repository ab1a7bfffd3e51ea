using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using Microsoft.Win32;
using NotepadPlusPlusClone.ViewModels;

namespace NotepadPlusPlusClone.Views
{
    /// <summary>
    /// Each command is a bare shared instance with no name or input gesture of its own. Key
    /// bindings and CommandBindings must refer to these exact fields, because WPF matches routed
    /// commands by reference.
    /// </summary>
    public static class MainWindowCommands
    {
        public static readonly RoutedCommand GoToLine = new();
        public static readonly RoutedCommand FindNext = new();
        public static readonly RoutedCommand FindPrevious = new();
        public static readonly RoutedCommand JumpToMatchingBracket = new();
        public static readonly RoutedCommand CompareFiles = new();
        public static readonly RoutedCommand CloseActiveTab = new();
        public static readonly RoutedCommand FindInFiles = new();
        public static readonly RoutedCommand ReplaceInFiles = new();
        public static readonly RoutedCommand PlayMacro = new();
        public static readonly RoutedCommand Preview = new();
        public static readonly RoutedCommand PrettyPrint = new();
        public static readonly RoutedCommand RestoreSession = new();
        public static readonly RoutedCommand ToggleBookmark = new();
        public static readonly RoutedCommand NextBookmark = new();
        public static readonly RoutedCommand PreviousBookmark = new();
        public static readonly RoutedCommand ClearAllBookmarks = new();
    }
}
