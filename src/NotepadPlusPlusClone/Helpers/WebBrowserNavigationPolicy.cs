using System;
using System.Windows;

namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// Decides what a code block viewer is allowed to render in-place, and where the human-visible
/// schemes should go. The renderer only ever asks the browser to load an inline HTML string, so
/// anything other than that initial document is not an allowed load and
/// is routed out to the machine's default browser instead
/// </summary>
internal static class WebBrowserNavigationPolicy
{
    /// <summary>
    /// NavigateToString loads its document as about:blank (or with no URI), so such a Navigating
    /// event after that call is the one that legitimately belongs to the helper itself.
    /// </summary>
    internal static bool IsInitialDocumentNavigation(Uri? uri)
    {
        // A Navigating event without any URI is treated like about:blank.
        if (uri is null) return true;

        // For "about:blank" the scheme is "about" and the path is "blank"; both comparisons ignore
        // case.
        return uri.Scheme.Equals("about", StringComparison.OrdinalIgnoreCase)
            && uri.GetComponents(UriComponents.Path, UriFormat.SafeUnescaped)
                  .Equals("blank", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the URL the viewer should hand off to the default browser. Returns false for
    /// anything the code block helper must never send to the OS on behalf of rendered markdown
    /// (javascript:, file:, data:, ...): those are not destinations a user expects to follow
    /// </summary>
    internal static bool TryGetExternalBrowserUrl(Uri? uri, out string? launchUrl)
    {
        launchUrl = null;
        // Uri.Scheme throws on a relative URI, so IsAbsoluteUri must be checked first.
        if (uri is null || !uri.IsAbsoluteUri) return false;

        if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || uri.Scheme.Equals("mailto", StringComparison.OrdinalIgnoreCase))
        {
            // Hand over the normalized absolute form of the URI
            launchUrl = uri.AbsoluteUri;
            return true;
        }

        // Every other scheme is refused and launchUrl stays null.
        return false;
    }
}
