/*
 * Results panel that turns a double-click on a match row into the view model's go-to-result
 * command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NotepadPlusPlusClone.Models;
using NotepadPlusPlusClone.ViewModels;

namespace NotepadPlusPlusClone.Views
{
    public partial class FindInFilesPanel : UserControl
    {
        public FindInFilesPanel()
        {
            InitializeComponent();
        }

        private void MatchRow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Acts only on double-clicks whose row is bound to a FindInFilesMatch while the
            // panel's DataContext is a FindInFilesViewModel; setting Handled stops the event from
            // routing further up.
            if (e.ClickCount == 2 && sender is FrameworkElement element)
            {
                if (element.DataContext is FindInFilesMatch match)
                {
                    // Navigate to the match
                    if (DataContext is FindInFilesViewModel vm)
                    {
                        vm.GoToResultCommand.Execute(match);
                        e.Handled = true;
                    }
                }
            }
        }
    }
}
