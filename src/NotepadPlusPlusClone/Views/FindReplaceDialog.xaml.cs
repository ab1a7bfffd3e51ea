/*
 * Find and replace dialog window that lets callers put focus in the search box with its text
 * selected.
 */
using System.Windows;
namespace NotepadPlusPlusClone.Views
{
    public partial class FindReplaceDialog : Window
    {
        public FindReplaceDialog()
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
