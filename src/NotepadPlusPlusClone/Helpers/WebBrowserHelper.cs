using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// Attached properties that turn the code block <see cref="System.Windows.Controls.WebBrowser"/>
/// into a read-only viewer without risking host navigation. The renderer only ever asks the
/// browser to load an inline HTML string, so any later WebBrowser navigation is cancelled: link
/// targets (http, https, mailto) are sent to the machine's default browser instead, while inline
/// data is never actually navigated
/// </summary>
public static class WebBrowserHelper
{
    // Per-browser state kept outside the WebBrowser so XAML changes don't require template plumbing.
    private static readonly ConditionalWeakTable<WebBrowser, NavigationGuardState> NavigationStates = new();

    public static readonly DependencyProperty HtmlProperty =
        DependencyProperty.RegisterAttached(
            "Html",
            typeof(string),
            typeof(WebBrowserHelper),
            new PropertyMetadata(defaultValue: null, OnHtmlChanged));

    public static string? GetHtml(DependencyObject obj) => (string?)obj.GetValue(HtmlProperty);
    public static void SetHtml(DependencyObject obj, string? value) => obj.SetValue(HtmlProperty, value);

    private static void OnHtmlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not WebBrowser browser) return;

        // GetValue creates the state once per browser; the weak table lets a collected browser
        // drop its state with it.
        var state = NavigationStates.GetValue(browser, _ => new NavigationGuardState());
        // The handler is attached before the null/empty check below, so a browser whose Html is
        // cleared still has its navigations intercepted.
        EnsureNavigatingHandler(browser, state);

        // Null or empty Html loads nothing, and whatever document was shown before stays in place.
        if (e.NewValue is not string html || string.IsNullOrEmpty(html)) return;

        try
        {
            // A fresh document is about to load. Remember that the matching Navigating event
            // belongs to NavigateToString and must not send the user to their browser
            state.InitialLoadPending = true;
            browser.NavigateToString(html);
        }
        catch (Exception ex)
        {
            // Leaving WebBrowser blank is better than taking the whole UI thread down
            state.InitialLoadPending = false;
            Trace.TraceWarning($"WebBrowserHelper: NavigateToString failed: {ex}");
        }
    }

    private static void EnsureNavigatingHandler(WebBrowser browser, NavigationGuardState state)
    {
        // Setting Html many times must not stack handlers, or one clicked link would open several
        // external windows.
        if (state.IsHandlerAttached) return;

        browser.Navigating += OnNavigating;
        state.IsHandlerAttached = true;
    }

    private static void OnNavigating(object sender, NavigatingCancelEventArgs e)
    {
        if (sender is not WebBrowser browser) return;
        // Browsers that never received an Html value have no state and are left alone.
        if (!NavigationStates.TryGetValue(browser, out var state)) return;

        // The initial load of the Html property's document is allowed through once.
        if (state.InitialLoadPending && WebBrowserNavigationPolicy.IsInitialDocumentNavigation(e.Uri))
        {
            // Clearing the flag lets only one about:blank navigation through per NavigateToString;
            // a later one is cancelled and, as its scheme is rejected, opens nothing.
            state.InitialLoadPending = false;
            return;
        }

        // Everything else is a user-driven move to another URL (clicked link, form submission, ...).
        // Never let it load in-place: send it where the user can see it coming
        e.Cancel = true;
        OpenExternally(e.Uri);
    }

    internal static void OpenExternally(Uri? uri)
    {
        // Rejected schemes have already been cancelled by the caller, so they are dropped silently
        // here.
        if (!WebBrowserNavigationPolicy.TryGetExternalBrowserUrl(uri, out var launchUrl) || string.IsNullOrEmpty(launchUrl))
            return;

        try
        {
            // UseShellExecute is what hands the URL to the OS default browser instead of creating
            // another WebBrowser window inside this app
            Process.Start(new ProcessStartInfo(launchUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"WebBrowserHelper: failed to launch external browser for '{launchUrl}': {ex.Message}");
        }
    }

    private sealed class NavigationGuardState
    {
        public bool IsHandlerAttached { get; set; }
        public bool InitialLoadPending { get; set; }
    }
}
