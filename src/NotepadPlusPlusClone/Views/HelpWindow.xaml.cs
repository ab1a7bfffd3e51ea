/*
 * Help window that builds a HelpViewModel from the given content and markdown services, binds it
 * as its DataContext, and passes topic and theme requests on to it. The parameterless constructor
 * supplies default service instances.
 */
using System.Windows;
using NotepadPlusPlusClone.Services;
using NotepadPlusPlusClone.ViewModels;

namespace NotepadPlusPlusClone.Views
{
    public partial class HelpWindow : Window
    {
        public HelpViewModel ViewModel { get; }

        public HelpWindow()
            : this(new HelpContentService(null), new MarkdownRenderingService())
        {
        }

        public HelpWindow(IHelpContentService helpContentService, IMarkdownRenderingService markdownRenderingService)
        {
            InitializeComponent();
            ViewModel = new HelpViewModel(helpContentService, markdownRenderingService);
            DataContext = ViewModel;
            Loaded += OnLoaded;
        }

        public void ShowTopic(string topicId)
        {
            ViewModel.ShowTopicById(topicId);
        }

        public void RefreshForTheme()
        {
            ViewModel.RefreshForTheme();
        }

        /// <summary>
        /// Puts keyboard focus in the search box once the window has loaded.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            SearchBox.Focus();
        }
    }
}
