using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Ensures only one instance of the application runs at a time.
/// Uses a named Mutex and forwards files via a named pipe.
/// </summary>
public sealed class SingleInstanceService : IDisposable
{
    // Per-user identity is appended at runtime (see MUTEX_NAME/PIPE_NAME below).
    private const string MUTEX_BASE_NAME = "NotepadPlusPlusClone_SingleInstance";
    // Holds the user SID so the two instances of the same user compute an
    // identical pipe name, while other users get their own
    // pipe and cannot forward file paths to this instance.
    private static readonly string MUTEX_NAME = MUTEX_BASE_NAME + "_" + CurrentUserSid();
    /// <summary>
    /// PIPE_BASE_NAME is a const and is substituted at compile time, so declaring it after this
    /// field still gives the full name.
    /// </summary>
    private static readonly string PIPE_NAME = PIPE_BASE_NAME + "_" + CurrentUserSid();
    private const string PIPE_BASE_NAME = "NotepadPlusPlusClone_FilePipe";
    /// <summary>
    /// If the running instance does not accept within 5 seconds, the TimeoutException is caught and
    /// the paths are dropped.
    /// </summary>
    private const int PIPE_CONNECT_TIMEOUT_MS = 5000;
    private Mutex? _mutex;
    private CancellationTokenSource? _cts;
    private bool _isOwner;

    /// <summary>
    /// Attempts to acquire the single-instance mutex.
    /// If another instance already holds it, forwards the file paths to that instance and returns false.
    /// </summary>
    public bool TryAcquireOrForward(string[] filePaths)
    {
        ArgumentNullException.ThrowIfNull(filePaths);

        // Not initially owned. Ownership comes only from the non-blocking WaitOne(0) below, so a
        // second instance never waits.
        _mutex = new Mutex(false, MUTEX_NAME);
        try
        {
            // WaitOne returns true when this thread acquires the mutex. AbandonedMutexException
            // can be thrown even when we've just acquired ownership (e.g. if a previous instance
            // crashed while holding it), in which case ownership is still valid.
            _isOwner = _mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            _isOwner = true;
        }

        if (_isOwner)
            return true;

        // Another instance is running - forward files to it
        SendFilesToExistingInstance(filePaths);
        // Returns false even when forwarding failed, because another instance holds the mutex
        // either way.
        return false;
    }

    /// <summary>
    /// Starts the background pipe server that listens for files from the second instance.
    /// </summary>
    public void StartListening(Action<string> onFileReceived, Action onActivateRequested)
    {
        ArgumentNullException.ThrowIfNull(onFileReceived);
        ArgumentNullException.ThrowIfNull(onActivateRequested);

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // The task is not observed. The loop handles its own exceptions, and Dispose stops it
        // through the token.
        _ = Task.Run(async () => await ListenLoopAsync(onFileReceived, onActivateRequested, ct), ct);
    }

    private static async Task ListenLoopAsync(Action<string> onFileReceived, Action onActivateRequested, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A new server is made for every client. With one instance allowed, clients are
                // served one at a time, and each loop pass recreates the pipe after the previous
                // client disconnects.
                var pipeSecurity = CreateCurrentUserOnlyPipeSecurity();
                using var server = NamedPipeServerStreamAcl.Create(
                    PIPE_NAME,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    0,
                    0,
                    pipeSecurity);

                // Cancellation from Dispose ends the wait with OperationCanceledException, which
                // breaks the loop.
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);

                using var reader = new StreamReader(server);
                string? line;
                // Each line is one path. Reading ends when the client closes its end, which makes
                // ReadLineAsync return null.
                while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) != null)
                {
                    var validated = ValidateReceivedPath(line);
                    if (validated != null)
                    {
                        // ConfigureAwait(false) means both callbacks run on a thread-pool thread,
                        // not the UI thread.
                        onFileReceived(validated);
                    }
                }

                // After receiving all files, activate the window
                onActivateRequested();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning($"Single-instance pipe server error: {ex}");

                // Small delay before retrying to avoid tight loop on persistent errors
                try
                {
                    await Task.Delay(500, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns the expanded local path, or null for blank, malformed, not fully qualified or UNC
    /// input. For example, "C:\a\..\b.txt" becomes "C:\b.txt".
    /// </summary>
    private static string? ValidateReceivedPath(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return null;
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(line);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            System.Diagnostics.Trace.TraceWarning("Single-instance pipe rejected malformed path: " + ex.Message);
            return null;
        }
        if (!Path.IsPathFullyQualified(fullPath))
            return null;
        // Any path starting with two backslashes is refused, and that includes device paths with
        // the \\?\ prefix.
        if (fullPath.StartsWith(@"\\", StringComparison.Ordinal))
        {
            System.Diagnostics.Trace.TraceWarning("Single-instance pipe rejected UNC path.");
            return null;
        }
        return fullPath;
    }

    private static PipeSecurity CreateCurrentUserOnlyPipeSecurity()
    {
        // The ACL grants only the current user, so other accounts cannot connect to this pipe.
        var userSid = WindowsIdentity.GetCurrent().User;
        var pipeSecurity = new PipeSecurity();
        pipeSecurity.AddAccessRule(new PipeAccessRule(userSid!, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        return pipeSecurity;
    }

    private static string CurrentUserSid()
        => WindowsIdentity.GetCurrent().User?.Value ?? "default";

    private static void SendFilesToExistingInstance(string[] filePaths)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.Out);
            pipe.Connect(PIPE_CONNECT_TIMEOUT_MS);

            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            // Relative arguments are resolved against this process's working directory, because
            // the receiving instance has its own current directory.
            foreach (var path in ResolveForwardedPaths(filePaths, Environment.CurrentDirectory))
            {
                writer.WriteLine(path);
            }
        }
        catch (TimeoutException ex)
        {
            System.Diagnostics.Trace.TraceWarning($"Timed out connecting to existing instance pipe: {ex}");
        }
        catch (IOException ex)
        {
            System.Diagnostics.Trace.TraceWarning($"Failed to forward files to existing instance: {ex}");
        }
    }

    /// <summary>
    /// Malformed entries are skipped and the rest are still returned in their original order. An
    /// empty array gives an empty list.
    /// </summary>
    internal static IReadOnlyList<string> ResolveForwardedPaths(string[] filePaths, string baseDirectory)
    {
        var resolved = new List<string>(filePaths.Length);
        foreach (var path in filePaths)
        {
            try
            {
                resolved.Add(Path.GetFullPath(path, baseDirectory));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                System.Diagnostics.Trace.TraceWarning("Single-instance forwarding skipped malformed path: " + ex.Message);
            }
        }

        return resolved;
    }
    public void Dispose()
    {
        // Cancelling first stops the listen loop before the mutex is released.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;


        if (_isOwner && _mutex != null)
        {
            try
            {
                // ReleaseMutex throws ApplicationException unless it is called on the thread that
                // acquired the mutex.
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException ex)
            {
                System.Diagnostics.Trace.TraceWarning("Mutex release failed (not currently owned): " + ex.Message);
            }
        }

        _mutex?.Dispose();
        _mutex = null;
    }
}
