/*
 * Dialog window whose code-behind only loads its XAML and lets callers focus the search box with
 * its text selected.
 */
using System.Windows;

namespace NotepadPlusPlusClone.Views
{
    public partial class FindInFilesDialog : Window
    {
        public FindInFilesDialog()
        {
            InitializeComponent();
        }

        public void FocusSearchBox()
        {
            SearchTextBox.Focus();
            SearchTextBox.SelectAll();
        }
    }
}
