/*
 * Checks a remote signed manifest for a newer build, downloads and hash-checks the executable it
 * names, stages it through PendingUpdateStore, and later applies it with a batch script that
 * copies the staged file over the running executable and can restart it. A check first tries to
 * reuse a staged file that TryValidateTrustedPendingUpdate re-proves from its stored manifest and
 * signature; only when that fails does it fetch, verify, decode, parse, version-gate and download.
 * Status properties change under _lock and each change raises StatusChanged on the thread that
 * made it. ApplyUpdate re-validates the staged file, writes and starts the script, and only then
 * requests shutdown.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NotepadPlusPlusClone.Updates;
using Application = System.Windows.Application;

namespace NotepadPlusPlusClone.Services
{
    /// <summary>
    /// Checks for application updates from a remote manifest, downloads the
    /// new executable in the background, and applies it via a copy-and-restart
    /// script. Failures during a check are logged as non-fatal warnings.
    /// </summary>
    public sealed class UpdateService : IUpdateService, IDisposable
    {
        /// <summary>
        /// Number of copy tries in the update script; each failed try pauses with a two-packet ping
        /// of about one second, so the script waits roughly two minutes for the old process to
        /// release its executable before giving up.
        /// </summary>
        private const int UpdateCopyAttempts = 120;
        /// <summary>
        /// Characters with special meaning in batch syntax; both paths are interpolated into
        /// update.bat, and surrounding quotes do not stop % expansion, so a path containing any of
        /// them is refused.
        /// </summary>
        private static readonly Regex UnsafeBatchPathChars = new(@"[&|<>^%!]", RegexOptions.Compiled);
        /// <summary>
        /// throwOnInvalidBytes makes GetString throw DecoderFallbackException on malformed input
        /// instead of substituting replacement characters, which TryDecodeManifestJson turns into a
        /// false result.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        private static readonly string DefaultAppDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NotepadPlusPlusClone");
        private readonly IAppLogger _logger;
        private readonly PendingUpdateStore _pendingStore;
        private readonly IHttpsUpdateClient _httpClient;
        private readonly IUpdateSigningKeyRing _keyRing;
        private readonly Uri _manifestUri;
        private readonly Uri _manifestSignatureUri;
        private readonly Func<string> _getInstalledVersion;
        private readonly Func<string?> _getProcessPath;
        private readonly Action _requestShutdown;
        /// <summary>
        /// Only when true does Dispose dispose the HTTP client; the public constructor passes true,
        /// while the internal default of false leaves an injected client with its caller.
        /// </summary>
        private readonly bool _ownsHttpClient;
        private System.Threading.Timer? _periodicTimer;
        /// <summary>
        /// Serializes logger calls, since checks started by the periodic timer run on pool threads
        /// and can coincide with calls from other threads.
        /// </summary>
        private readonly object _loggerLock = new();
        private bool _disposed;

        /// <summary>
        /// Guards the status properties so the three flags in SetAvailable and ClearAvailableState
        /// change together.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Production constructor wires real HTTPS, built-in verification keys, and the roaming AppData path.
        /// </summary>
        public UpdateService(IAppLogger logger)
            : this(
                logger,
                new HttpsUpdateClient(),
                new BuiltInUpdatePublicKeyRing(),
                new Uri(UpdateEndpoints.StableManifestUrl),
                new Uri(UpdateEndpoints.StableManifestSignatureUrl),
                DefaultAppDataRoot,
                getInstalledVersion: GetDefaultInstalledVersion,
                getProcessPath: () => Environment.ProcessPath,
                requestShutdown: RequestWpfShutdown,
                ownsHttpClient: true)
        {
        }

        /// <summary>
        /// Every dependency is injectable here; a null requestShutdown falls back to the WPF
        /// shutdown request.
        /// </summary>
        internal UpdateService(
            IAppLogger logger,
            IHttpsUpdateClient httpClient,
            IUpdateSigningKeyRing keyRing,
            Uri manifestUri,
            Uri manifestSignatureUri,
            string appDataRoot,
            Func<string> getInstalledVersion,
            Func<string?> getProcessPath,
            Action? requestShutdown = null,
            bool ownsHttpClient = false)
        {
            ArgumentNullException.ThrowIfNull(logger);
            ArgumentNullException.ThrowIfNull(httpClient);
            ArgumentNullException.ThrowIfNull(keyRing);
            ArgumentNullException.ThrowIfNull(manifestUri);
            ArgumentNullException.ThrowIfNull(manifestSignatureUri);
            ArgumentException.ThrowIfNullOrWhiteSpace(appDataRoot);
            ArgumentNullException.ThrowIfNull(getInstalledVersion);
            ArgumentNullException.ThrowIfNull(getProcessPath);

            _logger = logger;
            _httpClient = httpClient;
            _keyRing = keyRing;
            _manifestUri = manifestUri;
            _manifestSignatureUri = manifestSignatureUri;
            _pendingStore = new PendingUpdateStore(appDataRoot);
            _getInstalledVersion = getInstalledVersion;
            _getProcessPath = getProcessPath;
            _requestShutdown = requestShutdown ?? RequestWpfShutdown;
            _ownsHttpClient = ownsHttpClient;
        }

        /// <summary>True when a verified update has been staged.</summary>
        public bool IsUpdateAvailable { get; private set; }

        /// <summary>True when a download is currently in progress.</summary>
        public bool IsDownloading { get; private set; }

        /// <summary>Path to the staged executable, or null.</summary>
        public string? PendingUpdatePath { get; private set; }

        /// <summary>True when the update batch has been launched.</summary>
        public bool IsUpdateApplied { get; private set; }

        /// <summary>Fired on whichever thread changes state.</summary>
        public event Action? StatusChanged;

        /// <summary>
        /// Public entry point. Swallows every exception: offline startup must stay non-fatal.
        /// </summary>
        public async Task CheckForUpdateAsync()
        {
            try
            {
                // After ConfigureAwait(false) the rest of the check runs on a pool thread, so
                // StatusChanged subscribers may be called off the UI thread.
                await CheckForUpdateCoreAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogWarning($"Update check failed (non-fatal): {ex.Message}");
                // Clears IsDownloading so an exception mid-download, including the five-minute
                // cancellation, does not leave the flag stuck true; IsUpdateAvailable is left as
                // it was.
                SetDownloading(false);
            }
        }

        /// <summary>
        /// Re-checks an already trusted staged file, launches the updater, then
        /// asks WPF to shut down only after that launch succeeds.
        /// </summary>
        public void ApplyUpdate(bool restartAfterUpdate = true)
        {
            // Prevents launching a second script once one has started.
            if (IsUpdateApplied)
            {
                LogInformation("ApplyUpdate skipped — update already in progress.");
                return;
            }

            // The staged file is proven again here rather than trusting IsUpdateAvailable, because
            // it sits on disk between the check and this call; on failure the staged files are
            // cleared.
            if (!TryValidateTrustedPendingUpdate(out _))
            {
                LogWarning("ApplyUpdate called but no trusted staged update exists.");
                _pendingStore.ClearPending();
                ClearAvailableState();
                return;
            }

            try
            {
                var currentExePath = _getProcessPath()
                                     ?? throw new InvalidOperationException("Cannot determine current executable path.");
                // Both paths are written into the script, so each is checked; the
                // InvalidOperationException lands in the catch below.
                ValidateBatchSafePath(_pendingStore.PendingExecutablePath, nameof(_pendingStore.PendingExecutablePath));
                ValidateBatchSafePath(currentExePath, nameof(currentExePath));
                var scriptPath = Path.Combine(_pendingStore.PendingDirectory, "update.bat");
                // Written without a BOM because bytes before "@echo off" would make cmd misread
                // the first command; the script itself switches to code page 65001 so UTF-8 paths
                // are read correctly.
                File.WriteAllText(scriptPath, BuildUpdateScript(_pendingStore.PendingExecutablePath, currentExePath, restartAfterUpdate), new UTF8Encoding(false));
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = scriptPath,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                });
                // Set only after Process.Start returns, so a failed launch leaves the app running
                // and ApplyUpdate can be called again.
                IsUpdateApplied = true;
                LogInformation("Update batch launched; shutting down for update.");
                // Shutdown is requested last; the script's retry loop keeps trying the copy until
                // this process has exited and released its executable.
                _requestShutdown();
            }
            catch (Exception ex)
            {
                LogWarning($"Failed to apply update: {ex.Message}");
            }
        }

        /// <summary>Starts a periodic background check.</summary>
        public void StartPeriodicCheck(TimeSpan interval)
        {
            StopPeriodicCheck();
            // The first tick fires after one interval, not immediately; the returned task is
            // discarded, and CheckForUpdateAsync catches every exception, so nothing escapes into
            // the timer callback.
            _periodicTimer = new System.Threading.Timer(
                _ => _ = CheckForUpdateAsync(),
                null,
                interval,
                interval);
            LogInformation($"Periodic update check started (interval: {interval.TotalHours:F1}h).");
        }

        /// <summary>Stops periodic wakeups without disposing the public service or cancelling in-flight work.</summary>
        public void StopPeriodicCheck()
        {
            // Disposing the timer stops future ticks but does not wait for a check already
            // running.
            _periodicTimer?.Dispose();
            _periodicTimer = null;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            StopPeriodicCheck();
            if (_ownsHttpClient)
            {
                if (_httpClient is IDisposable disposableHttp)
                    disposableHttp.Dispose();
            }
        }

        private async Task CheckForUpdateCoreAsync()
        {
            // Computed once per check and used for the version gate below.
            var installed = SemVerThreePart.NormalizeInstalledVersion(_getInstalledVersion());

            // A staged file without trust artifacts that pass is removed before anything else.
            if (_pendingStore.HasPendingUpdate() && !_pendingStore.HasTrustedPendingUpdate())
                _pendingStore.ClearPending();

            // Reusing a staged update avoids any network traffic; only the local files are
            // checked.
            if (_pendingStore.HasTrustedPendingUpdate()
                && TryValidateTrustedPendingUpdate(out var trustedVersion))
            {
                SetAvailable(_pendingStore.PendingExecutablePath);
                LogInformation($"Update check: trusted pending {trustedVersion} is already staged.");
                return;
            }

            // Reached when trust artifacts exist but revalidation failed, for example after the
            // installed version caught up with the staged one, so the stage is discarded.
            if (_pendingStore.HasPendingUpdate())
                _pendingStore.ClearPending();

            // One five-minute budget covers the manifest, the signature and the download;
            // cancellation throws and is caught by CheckForUpdateAsync.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(5));

            byte[]? manifestBytes = await _httpClient.GetBytesAsync(_manifestUri, UpdateManifestTrustConstants.MaxManifestBytes, cts.Token).ConfigureAwait(false);
            if (manifestBytes is null || manifestBytes.Length == 0)
            {
                LogInformation("Update check: manifest not available (non-fatal).");
                ClearAvailableState();
                return;
            }

            string? signatureJson = await _httpClient.GetStringAsync(_manifestSignatureUri, UpdateManifestTrustConstants.MaxSignatureEnvelopeBytes, cts.Token).ConfigureAwait(false);
            // The signature is verified over the raw bytes before decoding or parsing, so the
            // parser only ever sees authenticated content.
            if (!UpdateManifestTrustVerifier.TryVerify(manifestBytes, signatureJson, _keyRing, out _))
            {
                LogWarning("Update check: signed manifest verification failed; refusing to download.");
                ClearAvailableState();
                return;
            }

            if (!TryDecodeManifestJson(manifestBytes, out var manifestJson))
            {
                LogWarning("Update check: manifest bytes were not valid UTF-8.");
                ClearAvailableState();
                return;
            }

            // TryParse also applies the version gate; on failure the manifest is re-parsed without
            // the gate to tell "up to date" from a malformed manifest, e.g. installed 1.4.0 and
            // manifest 1.4.0 is not strictly newer, so it logs up to date and clears any stage.
            if (!UpdateManifestParser.TryParse(manifestJson, installed, out var manifest) || manifest is null)
            {
                if (UpdateManifestParser.TryParseWithoutVersionGate(manifestJson, out var authenticatedManifest)
                    && authenticatedManifest is not null
                    && !SemVerThreePart.IsStrictlyNewer(authenticatedManifest.Version, installed))
                {
                    LogInformation($"Update check: current {installed} is up to date.");
                    _pendingStore.ClearPending();
                    ClearAvailableState();
                }
                else
                {
                    LogWarning("Update check: signed manifest failed parse or version gate.");
                    ClearAvailableState();
                }
                return;
            }

            // A manifest can name a minimum Windows version; below it nothing is downloaded.
            if (!UpdateManifestParser.IsWindowsVersionCompatible(manifest.MinimumWindowsVersion))
            {
                LogInformation("Update check: host Windows version is below the signed minimum.");
                ClearAvailableState();
                return;
            }

            SetDownloading(true);

            var tempRoot = Path.Combine(_pendingStore.PendingDirectory, "Download");
            Directory.CreateDirectory(tempRoot);
            // Downloads go to a ".download" name in a Download subfolder, and a leftover partial
            // file from an earlier run is deleted first.
            var tempDownload = Path.Combine(tempRoot, manifest.FileName + ".download");
            if (File.Exists(tempDownload))
                File.Delete(tempDownload);

            // The expected size bounds the download, and because of short-circuiting the hash is
            // only computed when the download reported success; any mismatch deletes the temp
            // file.
            if (!await _httpClient.TryDownloadToFileAsync(manifest.DownloadUrl, tempDownload, manifest.FileSizeBytes, cts.Token)
                    .ConfigureAwait(false)
                || !UpdateManifestParser.HashMatchesFile(manifest.Sha256, tempDownload))
            {
                TryDeleteFile(tempDownload);
                SetDownloading(false);
                LogWarning("Update check: download missing or SHA-256 mismatch.");
                return;
            }

            // The manifest bytes and signature are stored beside the executable so
            // TryValidateTrustedPendingUpdate can later re-prove the staged file from disk alone.
            _pendingStore.StageVerifiedDownload(tempDownload, manifest.Version, manifestBytes, signatureJson!);
            TryDeleteDirectory(tempRoot);
            SetAvailable(_pendingStore.PendingExecutablePath);
            LogInformation($"Update staged at '{_pendingStore.PendingExecutablePath}' ({manifest.Version}).");
        }

        /// <summary>
        /// Every step must pass: stored artifacts readable, signature valid, strict UTF-8, parse
        /// without gate, recorded version equal to the manifest's, size and SHA-256 matching, and
        /// version strictly newer than installed.
        /// </summary>
        private bool TryValidateTrustedPendingUpdate(out string? version)
        {
            version = null;
            if (!_pendingStore.TryReadStagedTrustArtifacts(out var manifestBytes, out var signatureJson))
                return false;

            if (!UpdateManifestTrustVerifier.TryVerify(manifestBytes, signatureJson, _keyRing, out _))
                return false;

            if (!TryDecodeManifestJson(manifestBytes, out var manifestJson))
                return false;

            if (!UpdateManifestParser.TryParseWithoutVersionGate(manifestJson, out var manifest) || manifest is null)
                return false;

            // The recorded staged version must match the signed manifest exactly, so a staged
            // executable cannot be paired with a different signed manifest.
            if (!_pendingStore.TryReadStagedVersion(out var stagedVersion)
                || !string.Equals(stagedVersion, manifest.Version, StringComparison.Ordinal))
                return false;

            var stagedFile = new FileInfo(_pendingStore.PendingExecutablePath);
            // The cheap existence and length check runs before hashing the whole file.
            if (!stagedFile.Exists || stagedFile.Length != manifest.FileSizeBytes)
                return false;

            if (!UpdateManifestParser.HashMatchesFile(manifest.Sha256, _pendingStore.PendingExecutablePath))
                return false;

            var installed = SemVerThreePart.NormalizeInstalledVersion(_getInstalledVersion());
            // Makes an already-installed staged version fail validation, which leads the caller to
            // clear it.
            if (!SemVerThreePart.IsStrictlyNewer(manifest.Version, installed))
                return false;

            version = manifest.Version;
            return true;
        }

        private static bool TryDecodeManifestJson(byte[] manifestBytes, out string manifestJson)
        {
            manifestJson = string.Empty;
            try
            {
                manifestJson = StrictUtf8.GetString(manifestBytes);
                return true;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
        }

        private void SetAvailable(string stagedPath)
        {
            lock (_lock)
            {
                PendingUpdatePath = stagedPath;
                IsUpdateAvailable = true;
                IsDownloading = false;
            }
            // Raised outside the lock, so a handler that reads the properties or calls back into
            // the service does not run while _lock is held.
            StatusChanged?.Invoke();
        }

        private void ClearAvailableState()
        {
            lock (_lock)
            {
                PendingUpdatePath = null;
                IsUpdateAvailable = false;
                IsDownloading = false;
            }
            StatusChanged?.Invoke();
        }

        private void SetDownloading(bool value)
        {
            lock (_lock) IsDownloading = value;
            StatusChanged?.Invoke();
        }

        private static void RequestWpfShutdown()
        {
            // BeginInvoke queues the shutdown on the UI dispatcher so it can be requested from any
            // thread; with no current Application nothing happens.
            Application.Current?.Dispatcher?.BeginInvoke(
                () => Application.Current.Shutdown());
        }

        private static string GetDefaultInstalledVersion()
        {
            var entry = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var info = entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
                return info;
            return entry.GetName().Version?.ToString() ?? "0.0.0";
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // Best effort only.
            }
        }

        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive: true);
            }
            catch
            {
                // Best effort only.
            }
        }

        private void LogWarning(string message)
        {
            lock (_loggerLock)
                _logger.LogWarning(message);
        }

        private void LogInformation(string message)
        {
            lock (_loggerLock)
                _logger.LogInformation(message);
        }

        /// <summary>
        /// The script loops on copy until it succeeds or UpdateCopyAttempts tries have failed,
        /// optionally starts the new executable, and always deletes itself.
        /// </summary>
        internal static string BuildUpdateScript(string stagedExePath, string targetExePath, bool restartAfterUpdate)
        {
            var script = new StringBuilder();
            script.AppendLine("@echo off");
            script.AppendLine("chcp 65001 >nul");
            script.AppendLine("set /a attempts=0");
            script.AppendLine(":copy");
            script.AppendLine($"copy /y \"{stagedExePath}\" \"{targetExePath}\" >nul 2>&1");
            // copy sets errorlevel 0 on success, and "if not errorlevel 1" is true only for 0, so
            // success jumps to the restart step.
            script.AppendLine("if not errorlevel 1 goto copied");
            script.AppendLine("set /a attempts+=1");
            // After the last failed attempt the script skips the restart and goes straight to
            // cleanup.
            script.AppendLine($"if %attempts% geq {UpdateCopyAttempts} goto done");
            // Pings to the loopback address serve as a roughly one-second sleep between attempts.
            script.AppendLine("ping -n 2 127.0.0.1 >nul");
            script.AppendLine("goto copy");
            script.AppendLine(":copied");
            if (restartAfterUpdate)
                script.AppendLine($"start \"\" \"{targetExePath}\"");
            script.AppendLine(":done");
            // %~f0 expands to the script's own full path, so the script removes itself after
            // finishing.
            script.AppendLine("del \"%~f0\"");
            return script.ToString();
        }

        /// <summary>
        /// Throws instead of escaping because the script embeds the path as plain text; ApplyUpdate
        /// catches the exception and logs it.
        /// </summary>
        internal static void ValidateBatchSafePath(string path, string paramName)
        {
            if (UnsafeBatchPathChars.IsMatch(path))
                throw new InvalidOperationException(
                    $"Path '{paramName}' contains characters unsafe for batch scripts. " +
                    "Move the application to a directory without special characters (&, |, <, >, ^, %, !).");
        }
    }
}
