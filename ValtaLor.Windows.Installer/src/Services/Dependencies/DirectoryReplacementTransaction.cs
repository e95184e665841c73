/*
 * Replaces a directory in stages. The constructor creates an empty staging folder inside a hidden
 * transaction tree next to the destination. The caller fills NewDirectory, then ReplaceDestination
 * swaps it into place, and Complete discards the saved original. The caller should call
 * ReplaceDestination only once staging is done, and Complete only after every later step succeeds.
 * Disposing before Complete rolls back by moving the new content out and the saved original back,
 * so a `using` block undoes a failed install.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace ValtaLor.Windows.Installer.Services.Dependencies;

/// <summary>
/// Stages a replacement directory beside its final location and rolls it back if installation fails.
/// </summary>
internal sealed partial class DirectoryReplacementTransaction : IDisposable
{
    private const string TransactionRootName = ".valtalor-tmp";

    private readonly string _destinationDirectory;
    private readonly string _oldDirectory;
    private readonly string _transactionDirectory;
    private readonly Action<string, string> _moveDirectory;
    private readonly Action<int> _delay;
    /// <summary>
    /// Set only after the new content reaches the destination. Rollback uses it to tell new content
    /// at the destination apart from an original that was never moved aside.
    /// </summary>
    private bool _installedNewDirectory;
    /// <summary>
    /// Set by Complete or by a rollback that succeeded. Once it is true, Dispose does nothing; a
    /// failed rollback leaves it false.
    /// </summary>
    private bool _finished;

    public DirectoryReplacementTransaction(
        string destinationDirectory,
        Action<string, string>? moveDirectory = null,
        Action<int>? delay = null)
    {
        _destinationDirectory = destinationDirectory;
        _moveDirectory = moveDirectory ?? Directory.Move;
        _delay = delay ?? Thread.Sleep;

        // Trailing separators are trimmed so that a path such as C:\Apps\Plugins\Foo\ yields the
        // leaf Foo and the parent C:\Apps\Plugins, rather than an empty leaf.
        var normalizedDirectory = destinationDirectory.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var destinationLeafName = Path.GetFileName(normalizedDirectory);
        // A destination with no parent directory is rejected, because the transaction tree has to
        // sit beside it.
        var parentDirectory = Path.GetDirectoryName(normalizedDirectory)
            ?? throw new InvalidOperationException($"Replacement destination '{destinationDirectory}' did not have a parent directory.");

        // Layout is parent/.valtalor-tmp/leaf/guid, with new/leaf and old inside. A fresh GUID
        // keeps concurrent or leftover transactions apart.
        _transactionDirectory = Path.Combine(
            parentDirectory,
            TransactionRootName,
            destinationLeafName,
            Guid.NewGuid().ToString("N"));
        NewDirectory = Path.Combine(_transactionDirectory, "new", destinationLeafName);
        _oldDirectory = Path.Combine(_transactionDirectory, "old");

        // Only the new branch is created here; the old path must not exist yet so the original can
        // be moved onto it.
        Directory.CreateDirectory(NewDirectory);
    }

    /// <summary>Gets the validated staging directory.</summary>
    public string NewDirectory { get; }

    public void ReplaceDestination()
    {
        // The original is moved aside first to free the destination path. If the second move
        // throws, _installedNewDirectory stays false and disposal moves only the original back.
        // When there was no original, a rollback leaves the destination absent.
        if (Directory.Exists(_destinationDirectory))
        {
            MoveDirectory(_destinationDirectory, _oldDirectory);
        }

        MoveDirectory(NewDirectory, _destinationDirectory);
        _installedNewDirectory = true;
    }

    public void Complete()
    {
        // _finished is set before cleanup, so a failed cleanup is only logged and never rolls back
        // the committed replacement.
        _finished = true;
        TryDeleteTransactionDirectory();
    }

    private void TryRollback()
    {
        if (_finished)
        {
            return;
        }

        try
        {
            // Moves the new content back into the staging branch, recreating its parent folder
            // first, so the destination path is free for the original.
            if (_installedNewDirectory && Directory.Exists(_destinationDirectory))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(NewDirectory)!);
                MoveDirectory(_destinationDirectory, NewDirectory);
            }

            // Restores the original only if ReplaceDestination had moved it aside.
            if (Directory.Exists(_oldDirectory))
            {
                MoveDirectory(_oldDirectory, _destinationDirectory);
            }

            _finished = true;
            TryDeleteTransactionDirectory();
        }
        catch (Exception ex)
        {
            // A failed rollback leaves _finished false and keeps the transaction tree, which may
            // still hold the original, for manual recovery.
            LoggingService.Logger.Error(
                ex,
                "Unable to roll back directory replacement for {DestinationDirectory}. Recovery files are retained at {TransactionDirectory}.",
                _destinationDirectory,
                _transactionDirectory);
        }
    }

    public void Dispose()
    {
        if (!_finished)
        {
            TryRollback();
        }
    }

    /// <summary>
    /// Cleanup failures are logged as warnings and not thrown, because the destination is already
    /// in its final state by then.
    /// </summary>
    private void TryDeleteTransactionDirectory()
    {
        try
        {
            if (Directory.Exists(_transactionDirectory))
            {
                Directory.Delete(_transactionDirectory, recursive: true);
            }

            // Removes the leaf and .valtalor-tmp folders only when they are empty, leaving other
            // transactions intact.
            TryDeleteDirectoryIfEmpty(Path.GetDirectoryName(_transactionDirectory));
            TryDeleteDirectoryIfEmpty(Path.GetDirectoryName(Path.GetDirectoryName(_transactionDirectory)));
        }
        catch (Exception ex)
        {
            LoggingService.Logger.Warning(
                ex,
                "Unable to clean directory replacement transaction {TransactionDirectory}.",
                _transactionDirectory);
        }
    }

    /// <summary>
    /// Null or blank input comes from GetDirectoryName on a root path. A folder with any entry,
    /// such as another transaction's GUID folder, is kept.
    /// </summary>
    private static void TryDeleteDirectoryIfEmpty(string? directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath)
            || !Directory.Exists(directoryPath)
            || Directory.EnumerateFileSystemEntries(directoryPath).Any())
        {
            return;
        }

        Directory.Delete(directoryPath);
    }
}
