/*
 * Declares asynchronous search and replace-all across files on disk; both share one options type,
 * report progress through an IProgress callback and accept a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NotepadPlusPlusClone.Models;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Searches and replaces across multiple files on disk.
/// </summary>
public interface IFindInFilesService
{
    Task<IReadOnlyList<FindInFilesMatch>> SearchAsync(
        FindInFilesSearchOptions options,
        IProgress<FindInFilesProgressInfo> progress,
        CancellationToken ct);

    /// <summary>
    /// Takes the same inputs as SearchAsync plus the replacement text, and returns one result
    /// object instead of a match list.
    /// </summary>
    Task<FindInFilesReplaceResult> ReplaceAllAsync(
        FindInFilesSearchOptions options,
        string replaceText,
        IProgress<FindInFilesProgressInfo> progress,
        CancellationToken ct);
}
