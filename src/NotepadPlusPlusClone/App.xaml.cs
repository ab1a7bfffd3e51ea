using System;
using System.IO;
using System.Linq;
using System.Windows;
using NotepadPlusPlusClone.Services;
using NotepadPlusPlusClone.Views;

namespace NotepadPlusPlusClone
{
    public partial class App : Application
    {
        private const string LightThemeUri = "Resources/Themes/LightTheme.xaml";
        private const string DarkThemeUri = "Resources/Themes/DarkTheme.xaml";

        private SingleInstanceService? _singleInstanceService;
        
        public static bool IsDarkTheme { get; private set; }

        public static string[] StartupFilePaths { get; private set; } = Array.Empty<string>();

        protected override void OnStartup(StartupEventArgs e)
        {
            // Headless smoke-test mode: verifies the binary starts. Must run before
            // SetBrowserEmulationMode() so the registry is never written in this mode.
            // Exits with code 0 immediately.
            if (e.Args.Any(a => string.Equals(a, "--smoke-test", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.Exit(0);
                return;
            }

            SetBrowserEmulationMode();

            // Helper invocations for context menu register/unregister run BEFORE the
            // single-instance lifetime is established. They exit immediately.
            if (e.Args.Length > 0 && HandleElevatedOperation(e.Args[0]))
            {
                // HandleElevatedOperation has already set the exit code: 0 on success, 1 on
                // failure.
                Environment.Exit(Environment.ExitCode);
                return;
            }

            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            // This must run before any file is decoded, so that legacy code-page encodings resolve
            // through Encoding.GetEncoding.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            string logPath = System.IO.Path.Combine(
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NotepadPlusPlusClone"),
                "NotepadPlusPlusClone.log");
            // The exception handlers are already registered here, so a failure creating the sink
            // is still reported through them.
            _fileLogSink = new FileLogSink(logPath, FileLogSink.DefaultMaxFileSizeBytes);
            FileLogSink.Instance = _fileLogSink;
            _fileLogSink.LogFileTooLarge += FileLogSink_LogFileTooLarge;

            // Arguments starting with "--" are switches. All others are kept as file paths in
            // order, and the array is empty when there are none.
            StartupFilePaths = e.Args.Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToArray();

            if (IsSingleInstanceEnabled())
            {
                _singleInstanceService = new SingleInstanceService();
                if (!_singleInstanceService.TryAcquireOrForward(StartupFilePaths))
                {
                    // An existing primary instance is now responsible for the startup files.
                    _singleInstanceService.Dispose();
                    _singleInstanceService = null;
                    Environment.Exit(0);
                    return;
                }
            }

            // A class handler covers every Window, including ones opened later. Loaded is used
            // because the HWND exists by then, whereas ApplyTitleBarTheme returns early on a zero
            // handle.
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) =>
                {
                    if (sender is Window window)
                        ApplyTitleBarTheme(window);
                }));

            base.OnStartup(e);

            // Listening starts only after base startup. The callbacks may arrive off the UI
            // thread, so they are queued onto the dispatcher before they touch MainWindow.
            _singleInstanceService?.StartListening(
                onFileReceived: filePath => Dispatcher.BeginInvoke(new Action(() => OpenIncomingFile(filePath))),
                onActivateRequested: () => Dispatcher.BeginInvoke(new Action(ActivateMainWindow)));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _singleInstanceService?.Dispose();
            base.OnExit(e);
        }

        // Settings is loaded here, before MainWindow exists, because we must decide
        // whether to forward to a running instance or start fresh. MainWindow does its own load,
        // so we create a throwaway instance of SettingsService just for this check.
        private static bool IsSingleInstanceEnabled()
        {
            try
            {
                var svc = new SettingsService();
                svc.Load();
                return svc.CurrentSettings.SingleInstanceMode;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"Failed to read single-instance setting; defaulting to multi-instance: {ex}");
                return false;
            }
        }

        private static void OpenIncomingFile(string filePath)
        {
            try
            {
                // A path is dropped if MainWindow is not yet a MainWindow or the file no longer
                // exists.
                if (Current.MainWindow is MainWindow mw && File.Exists(filePath))
                    mw.OpenFileAndActivate(filePath);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"Failed to open incoming file '{filePath}' from single-instance pipe: {ex}");
            }
        }

        private static void ActivateMainWindow()
        {
            if (Current.MainWindow is Window mw)
            {
                // Activate does not restore a minimized window, so the state is reset first.
                if (mw.WindowState == WindowState.Minimized)
                    mw.WindowState = WindowState.Normal;
                mw.Activate();
                // Toggling Topmost brings the window in front of other windows even when Activate
                // alone does not, and leaves it non-topmost afterwards.
                mw.Topmost = true;
                mw.Topmost = false;
            }
        }

        // Returns true if arg is a context-menu management argument and was handled.
        private static bool HandleElevatedOperation(string argument)
        {
            // This is an exact, case-sensitive match, unlike the case-insensitive --smoke-test
            // check.
            if (argument != "--register-context-menu" && argument != "--unregister-context-menu")
                return false;

            try
            {
                var svc = new ContextMenuService();
                if (argument == "--register-context-menu") svc.Register();
                else svc.Unregister();
                Environment.ExitCode = 0;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"Elevated context menu operation '{argument}' failed: {ex}");
                Environment.ExitCode = 1;
            }
            return true;
        }

        private static void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogFatalException("UI thread", e.Exception);

            MessageBox.Show(
                "An unexpected error occurred:\n\n" + e.Exception.Message + "\n\nThe application will attempt to continue.",
                "Notepad++ Clone - Unexpected Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // Marking the exception handled keeps the dispatcher running. Each later exception
            // shows its own message box.
            e.Handled = true;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This handler cannot prevent termination — the CLR is already shutting the
            // process down by the time it fires. The purpose is only to get the exception
            // onto disk before the process dies.
            if (e.ExceptionObject is Exception ex)
            {
                LogFatalException("background thread", ex);
            }
        }

        private static void TaskScheduler_UnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            // SetObserved() marks the exception as handled.
            LogFatalException("unobserved task", e.Exception);
            e.SetObserved();
        }

        private static void LogFatalException(string source, Exception exception)
        {
            // Interpolating the exception uses ToString, which includes the stack trace and inner
            // exceptions.
            string message = $"Unhandled exception on {source}: {exception}";

            // Trace.TraceError is picked up by an attached debugger or DebugView,
            // with no file I/O on a crash path.
            System.Diagnostics.Trace.TraceError(message);
            System.Diagnostics.Trace.Flush();

            // Writing to disk is a bonus when it works, not a requirement.
            FileLogSink.Instance?.WriteFatal(message);
        }
        private FileLogSink? _fileLogSink;

        private void FileLogSink_LogFileTooLarge(object? sender, EventArgs e)
        {
            // This falls back to the static sink if the instance field is unset.
            FileLogSink? sink = _fileLogSink ?? FileLogSink.Instance;
            if (sink is null) return;

            // Marshal to the UI thread so the prompt is owned by MainWindow.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBoxResult answer = MessageBox.Show(
                    Current.MainWindow,
                    "The log file has grown large.\n\n" +
                    "• Yes = Turn off logging and delete the log file\n" +
                    "• No = Delete the log file only (keep logging)\n" +
                    "• Cancel = Keep logging and do nothing",
                    "Notepad++ Clone - Log file large",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                if (answer == MessageBoxResult.Yes)
                {
                    try
                    {
                        // Change the settings MainWindow's view model holds, or its next save writes logging back on.
                        if (Current.MainWindow?.DataContext is ViewModels.MainViewModel vm)
                        {
                            vm.Settings.EnableFileLogging = false;
                            vm.SaveSettings();
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceWarning("Could not persist EnableFileLogging=false: " + ex.Message);
                    }
                    // The sink is disabled even when persisting the setting failed, so logging
                    // stops for this session regardless.
                    sink.DisableAndDeleteLog();
                    MessageBox.Show(Current.MainWindow, "Logging turned off and log file deleted.", "Notepad++ Clone", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (answer == MessageBoxResult.No)
                {
                    sink.DeleteLogFile();
                    // This clears the raised flag so the size warning can fire again if the new
                    // file grows large.
                    sink.ResetSizeWarningRaised();
                }
            }));
        }

        private static void SetBrowserEmulationMode()
        {
            try
            {
                // FEATURE_BROWSER_EMULATION reads HKCU values whose names are the plain
                // executable file name, not a path.
                string exePath = Environment.ProcessPath ?? "";
                // With no process path there is no value name to write, so the registry is left
                // untouched.
                if (string.IsNullOrEmpty(exePath)) return;
                string exeName = Path.GetFileName(exePath);

                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION", true))
                {
                    // 11001 = Internet Explorer 11 edge mode.
                    key?.SetValue(exeName, 11001, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"Failed to set browser emulation mode in registry: {ex}");
            }
        }

        internal static void ApplyEffectiveTheme(bool isDark)
        {
            // IsDarkTheme starts false, so a first call with false does nothing. The light theme
            // is taken to be already loaded.
            if (IsDarkTheme == isDark) return;

            IsDarkTheme = isDark;

            var themeUri = IsDarkTheme ? DarkThemeUri : LightThemeUri;
            var mergedDictionaries = Current.Resources.MergedDictionaries;
            var newDict = new ResourceDictionary { Source = new Uri(themeUri, UriKind.Relative) };

            // Swap theme dictionary so the UI updates
            var oldDict = mergedDictionaries.Count > 0 ? mergedDictionaries[0] : null;
            // The new dictionary is added before the old one is removed, so theme resource keys
            // stay resolvable throughout the swap. The current theme dictionary is taken to be the
            // first merged dictionary.
            mergedDictionaries.Add(newDict);
            if (oldDict != null) mergedDictionaries.Remove(oldDict);

            foreach (Window w in Current.Windows)
                ApplyTitleBarTheme(w);
        }

        // Signals to DWM that this window should use dark (or light) title bar rendering
        // because WPF does not automatically theme the non-client area.
        private const int DwmwaUseImmersiveDarkMode = 20;

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attr, ref int attrValue, int attrSize);


        public static void ApplyTitleBarTheme(Window window)
        {
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            // The handle is zero before the window's source is created. The Loaded class handler
            // applies the theme once it exists.
            if (hwnd == IntPtr.Zero) return;

            // The DWM attribute takes a 4-byte BOOL: 1 requests a dark title bar, 0 a light one.
            int value = IsDarkTheme ? 1 : 0;
            int hr = DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref value, sizeof(int));
            if (hr != 0)
            {
                // On OS builds without this attribute the call fails, leaving the title bar
                // in its default light appearance.
                System.Diagnostics.Trace.TraceWarning($"DwmSetWindowAttribute returned HRESULT 0x{hr:X8} — dark title bar may not be supported on this OS build.");
            }
        }
    }
}
