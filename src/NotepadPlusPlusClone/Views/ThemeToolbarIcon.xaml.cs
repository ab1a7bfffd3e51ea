using System.Windows;
using System.Windows.Controls;
using NotepadPlusPlusClone.Models;

namespace NotepadPlusPlusClone.Views;

/// <summary>
/// Toolbar icon for the theme preference: System shows the system display,
/// every other preference shows the glyph supplied by ThemePreference.
/// </summary>
public partial class ThemeToolbarIcon : UserControl
{
    public static readonly DependencyProperty PreferenceProperty =
        DependencyProperty.Register(
            nameof(Preference),
            typeof(string),
            typeof(ThemeToolbarIcon),
            new PropertyMetadata("System", OnPreferenceChanged));

    public ThemeToolbarIcon()
    {
        InitializeComponent();
        // The changed callback never fires for the default "System", so the initial icon is set
        // here, after InitializeComponent has created the named elements.
        UpdateIcon();
    }

    public string Preference
    {
        get => (string)GetValue(PreferenceProperty);
        set => SetValue(PreferenceProperty, value);
    }

    private static void OnPreferenceChanged(DependencyObject sender,
        DependencyPropertyChangedEventArgs e)
    {
        ((ThemeToolbarIcon)sender).UpdateIcon();
    }

    private void UpdateIcon()
    {
        // Only a System preference shows the system display; every other
        // value shows the preference glyph.
        var isSystem = ThemePreference.Canonicalize(Preference) == "System";
        systemDisplay.Visibility = isSystem ? Visibility.Visible : Visibility.Collapsed;
        themeGlyph.Visibility = isSystem ? Visibility.Collapsed : Visibility.Visible;
        // The text is refreshed even when the glyph is collapsed, so switching preference always
        // shows the current glyph.
        themeGlyph.Text = ThemePreference.ToolbarGlyph(Preference);
    }
}
