/*
 * Keeps one AvalonEdit FoldingManager per editor and refreshes its folds with a brace strategy for
 * C-like languages, an XML strategy for markup, or none. InstallFolding must run before
 * UpdateFoldings, which ignores editors without a tracked manager. Failures are logged rather than
 * thrown. An ArgumentException during an update drops that editor's manager, so folding stays off
 * until it is installed again.
 */
using System;
using System.Collections.Generic;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Folding;

namespace NotepadPlusPlusClone.Services
{
    public class FoldingService : IFoldingService
    {
        private static readonly IAppLogger Logger = new AppLogger();

        /// <summary>
        /// Holds strong references to editors until UninstallFolding removes them.
        /// </summary>
        private readonly Dictionary<TextEditor, FoldingManager> _managers = new();
        private readonly Folding.BraceFoldingStrategy _braceFolding = new();
        private readonly XmlFoldingStrategy _xmlFolding = new();

        /// <summary>
        /// Names are compared exactly and case-sensitively, so "json" would not get brace folding.
        /// </summary>
        private static readonly HashSet<string> BraceLanguages = new()
        {
            "C#", "C++", "Java", "JavaScript", "Json", "CSS"
        };

        private static readonly HashSet<string> XmlLanguages = new()
        {
            "XML", "HTML", "ASP/XHTML"
        };

        public void InstallFolding(TextEditor editor)
        {
            // Always clear the tracked manager first.
            UninstallFolding(editor);

            // Clean up any manager left on the text view by a prior install
            // that never went through UninstallFolding.
            TryUninstallStaleManager(editor);

            // After the cleanup above, an editor without a document ends with no manager.
            if (editor.Document is null) return;

            try
            {
                // The stale-manager lookup finds managers by their FoldingManager service on the
                // text view.
                var manager = FoldingManager.Install(editor.TextArea);
                _managers[editor] = manager;
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"FoldingService.InstallFolding failed: {ex}");
            }
        }

        public void UninstallFolding(TextEditor editor)
        {
            // Removed from tracking before uninstalling, so a failed uninstall still leaves
            // nothing tracked.
            if (_managers.TryGetValue(editor, out var manager))
            {
                _managers.Remove(editor);
                TryUninstall(manager);
            }
        }

        public void UpdateFoldings(TextEditor editor, string languageName)
        {
            if (!_managers.TryGetValue(editor, out var manager)) return;
            if (editor.Document is null) return;

            try
            {
                // A null or unknown language falls through to the branch that clears all folds; -1
                // means no error offset.
                if (languageName != null && BraceLanguages.Contains(languageName))
                {
                    _braceFolding.UpdateFoldings(manager, editor.Document);
                }
                else if (languageName != null && XmlLanguages.Contains(languageName))
                {
                    _xmlFolding.UpdateFoldings(manager, editor.Document);
                }
                else
                {
                    // Language has no folding strategy: clear existing folds.
                    manager.UpdateFoldings(Array.Empty<NewFolding>(), -1);
                }
            }
            catch (ArgumentException)
            {
                // Drop the manager from tracking before uninstalling it.
                _managers.Remove(editor);
                TryUninstall(manager);
            }
        }

        private static void TryUninstallStaleManager(TextEditor editor)
        {
            try
            {
                // The null-conditional chain makes a missing text area or text view a no-op.
                if (editor.TextArea?.TextView?.Services.GetService(typeof(FoldingManager))
                    is FoldingManager stale)
                {
                    FoldingManager.Uninstall(stale);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"FoldingService.TryUninstallStaleManager: {ex}");
            }
        }

        private static void TryUninstall(FoldingManager manager)
        {
            try
            {
                FoldingManager.Uninstall(manager);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"FoldingService.TryUninstall: {ex}");
            }
        }
    }
}
