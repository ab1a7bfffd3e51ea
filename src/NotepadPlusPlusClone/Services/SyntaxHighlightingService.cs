using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Manages syntax highlighting definitions.
/// </summary>
public class SyntaxHighlightingService : ISyntaxHighlightingService
{
    /// <summary>
    /// Static, so the once-only guard covers the whole process rather than each instance.
    /// </summary>
    private static readonly object _registrationLock = new();
    private static bool _customHighlightingsRegistered;

    public SyntaxHighlightingService()
    {
        EnsureCustomHighlightingsRegistered();
    }

    /// <summary>
    /// Registers custom syntax highlighting definitions (Batch, INI, YAML, Python) once per process.
    /// Thread-safe and idempotent: subsequent constructor calls return immediately.
    /// </summary>
    private static void EnsureCustomHighlightingsRegistered()
    {
        // The unlocked check skips the lock after registration has run, and the check inside the
        // lock stops a racing thread from registering again.
        if (_customHighlightingsRegistered) return;
        lock (_registrationLock)
        {
            if (_customHighlightingsRegistered) return;

            try
            {
                var assembly = typeof(SyntaxHighlightingService).Assembly;

                // A missing resource only logs and returns, so later languages still register. An
                // exception thrown while loading one definition jumps to the catch and skips every
                // language after it.
                RegisterHighlightingFromResource(
                    assembly,
                    "NotepadPlusPlusClone.Resources.BatHighlighting.xshd",
                    "BatHighlighting.xshd",
                    "Batch",
                    new[] { ".bat", ".cmd" });

                RegisterHighlightingFromResource(
                    assembly,
                    "NotepadPlusPlusClone.Resources.IniHighlighting.xshd",
                    "IniHighlighting.xshd",
                    "INI",
                    new[] { ".ini", ".cfg", ".conf", ".properties" });

                RegisterHighlightingFromResource(
                    assembly,
                    "NotepadPlusPlusClone.Resources.YamlHighlighting.xshd",
                    "YamlHighlighting.xshd",
                    "YAML",
                    new[] { ".yaml", ".yml" });

                RegisterHighlightingFromResource(
                    assembly,
                    "NotepadPlusPlusClone.Resources.PythonHighlighting.xshd",
                    "PythonHighlighting.xshd",
                    "Python",
                    new[] { ".py", ".pyw" });
            }
            catch (Exception ex)
            {
                // Registration failure must not block the editor constructor or startup.
                System.Diagnostics.Trace.TraceWarning($"Failed to register custom highlighting: {ex}");
            }

            // Registration is attempted only once, even if an exception occurred above.
            _customHighlightingsRegistered = true;
        }
    }

    /// <summary>
    /// Loads an embedded .xshd resource and registers it with the AvalonEdit highlighting manager.
    /// Logs a warning when the resource is missing so the
    /// omission is visible in the Trace listener.
    /// </summary>
    private static void RegisterHighlightingFromResource(
        Assembly assembly, string resourceName, string resourceFileName,
        string languageName, string[] extensions)
    {
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"Embedded resource '{resourceFileName}' not found — {languageName} highlighting will be unavailable.");
            return;
        }
        // DtdProcessing.Prohibit rejects DTD subsets — harmless for the .xshd resources loaded
        // here. XmlResolver = null blocks any external resource fetch.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        };
        using var reader = XmlReader.Create(stream, settings);
        // Passing the manager as the resolver lets a definition refer to other registered
        // definitions by name.
        var definition = HighlightingLoader.Load(reader, HighlightingManager.Instance);
        HighlightingManager.Instance.RegisterHighlighting(languageName, extensions, definition);
    }

    /// <inheritdoc />
    public IHighlightingDefinition? GetHighlightingForFile(string filePath)
    {
        ArgumentNullException.ThrowIfNull(filePath);

        // The result keeps its leading dot, e.g. "dir/a.py" gives ".py", matching the extension
        // lists above. A path with no extension gives an empty string, which means no
        // highlighting.
        var extension = System.IO.Path.GetExtension(filePath);
        if (string.IsNullOrEmpty(extension))
            return null;

        return HighlightingManager.Instance.GetDefinitionByExtension(extension);
    }

    /// <inheritdoc />
    public IHighlightingDefinition? GetHighlightingByName(string name)
    {
        // "Plain Text" is treated the same as no name and yields no definition.
        if (string.IsNullOrEmpty(name) || name == "Plain Text")
            return null;

        return HighlightingManager.Instance.GetDefinition(name);
    }

    /// <inheritdoc />
    public IReadOnlyList<IHighlightingDefinition> GetAvailableLanguages()
    {
        // ToList returns a snapshot sorted by name, so definitions registered later are not added
        // to a list already returned.
        return HighlightingManager.Instance.HighlightingDefinitions
            .OrderBy(d => d.Name)
            .ToList();
    }
}
