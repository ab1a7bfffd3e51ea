/*
 * Tracks whether Windows apps use the dark theme by reading the AppsUseLightTheme registry value,
 * and raises Changed only when a fresh read differs from the last known value. The public
 * constructor captures the constructing thread's SynchronizationContext or Dispatcher, and each
 * relevant UserPreferenceChanged notification is posted through it so the read and the Changed
 * event run on that thread. Failed reads keep the last known value and are traced once per
 * process.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;

namespace NotepadPlusPlusClone.Services
{
    // A change in the Windows app theme is broadcast through UserPreferenceChanged when the
    // user picks light or dark in Settings > Personalization > Colors. This listener does no
    // theme work itself: a change is forwarded to whoever subscribes.
    internal sealed class WindowsThemeSource : IWindowsThemeSource, IDisposable
    {
        /// <summary>
        /// Under HKCU; a value of 0 means apps use the dark theme, while any other or missing value
        /// is taken as light.
        /// </summary>
        private const string PersonalizeKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const string AppsUseLightThemeValueName = "AppsUseLightTheme";

        /// <summary>
        /// Shared by all instances and flipped with Interlocked.Exchange so only the first read
        /// failure is traced.
        /// </summary>
        private static int _readFailureLogged;

        private readonly Func<bool> _readAppsDark;
        private readonly Action<Action> _post;
        private bool _listening;

        public WindowsThemeSource()
            : this(ReadAppsDark, CaptureUiPost(), listen: true)
        {
        }

        internal WindowsThemeSource(Func<bool> readAppsDark, Action<Action> post, bool listen)
        {
            ArgumentNullException.ThrowIfNull(readAppsDark);
            ArgumentNullException.ThrowIfNull(post);

            _readAppsDark = readAppsDark;
            _post = post;

            // A failed read at construction starts from light.
            IsAppsDark = TryRead(out var isDark) && isDark;

            if (!listen)
                return;

            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            _listening = true;
        }

        public bool IsAppsDark { get; private set; }

        public event EventHandler? Changed;

        internal void CheckForChange()
        {
            // No event fires when the read fails or the value is unchanged, so repeated
            // notifications collapse into one Changed per real switch.
            if (!TryRead(out var isDark) || isDark == IsAppsDark)
                return;

            IsAppsDark = isDark;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        internal void NotifyUserPreference(UserPreferenceCategory category)
        {
            // Other preference categories cannot carry the theme switch, so they are ignored
            // without a registry read.
            if (category != UserPreferenceCategory.Color && category != UserPreferenceCategory.General)
                return;

            // Posted rather than run inline so the registry read and the Changed event happen on
            // the captured thread.
            _post(CheckForChange);
        }

        public void Dispose()
        {
            if (!_listening)
                return;

            // SystemEvents.UserPreferenceChanged is static and holds a reference to this handler,
            // so without Dispose the instance stays alive and keeps receiving notifications.
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            _listening = false;
        }

        private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
        {
            NotifyUserPreference(e.Category);
        }

        private bool TryRead(out bool isDark)
        {
            try
            {
                isDark = _readAppsDark();
                return true;
            }
            catch (Exception ex)
            {
                isDark = false;
                LogFirstReadFailure(ex);
                return false;
            }
        }

        private static bool ReadAppsDark()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKeyPath);
                var value = key?.GetValue(AppsUseLightThemeValueName);
                // A missing key, missing value or non-DWORD value reports light; a DWORD comes
                // back as int.
                return value is int lightTheme && lightTheme == 0;
            }
            catch (Exception ex)
            {
                // Rethrown so TryRead keeps the last known theme instead of reporting light.
                LogFirstReadFailure(ex);
                throw;
            }
        }

        private static void LogFirstReadFailure(Exception ex)
        {
            // Exchange returns the previous flag, so only the caller that turns 0 into 1 traces
            // the warning.
            if (Interlocked.Exchange(ref _readFailureLogged, 1) != 0)
                return;

            Trace.TraceWarning("Failed to read the Windows app theme: " + ex.Message);
        }

        private static Action<Action> CaptureUiPost()
        {
            var synchronizationContext = SynchronizationContext.Current;
            if (synchronizationContext != null)
            {
                // The static lambda captures nothing; the action travels as the Post state and is
                // cast back to run it.
                return action => synchronizationContext.Post(static state => ((Action)state!)(), action);
            }

            // Dispatcher.CurrentDispatcher creates a dispatcher for this thread when none exists,
            // so posted checks run only if this thread pumps that dispatcher.
            var dispatcher = Dispatcher.CurrentDispatcher;
            return action => dispatcher.BeginInvoke(action);
        }
    }
}
