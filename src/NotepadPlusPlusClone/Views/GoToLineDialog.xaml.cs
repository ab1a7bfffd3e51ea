/*
 * Dialog that, once loaded, focuses the line number box and selects its contents so typing
 * replaces them.
 */
using System.Windows;
using NotepadPlusPlusClone.ViewModels;

namespace NotepadPlusPlusClone.Views
{
    public partial class GoToLineDialog : Window
    {
        public GoToLineDialog()
        {
            InitializeComponent();
            Loaded += (s, e) => { LineNumberBox.Focus(); LineNumberBox.SelectAll(); };
        }
    }
}
