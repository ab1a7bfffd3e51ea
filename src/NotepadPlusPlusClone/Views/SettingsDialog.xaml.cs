/*
 * Settings window; its constructor only loads the layout defined in XAML.
 */
using System.Windows;

namespace NotepadPlusPlusClone.Views;

public partial class SettingsDialog : Window
{
    public SettingsDialog()
    {
        InitializeComponent();
    }
}
