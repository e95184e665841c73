namespace ValtaLor.Windows.Installer.Services.Dependencies;

internal sealed partial class DirectoryReplacementTransaction
{
    private const int MoveAttempts = 5;
    private const int MoveRetryDelayMilliseconds = 200;

    /// <summary>
    /// Moves a directory, retrying after a growing delay while a scanner or indexer still holds a
    /// file in it; the last failure is thrown.
    /// </summary>
    private void MoveDirectory(string sourceDirectory, string destinationDirectory)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                _moveDirectory(sourceDirectory, destinationDirectory);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < MoveAttempts)
            {
                LoggingService.Logger.Warning(ex, "Moving {SourceDirectory} to {DestinationDirectory} failed; retrying.",
                    sourceDirectory, destinationDirectory);
                _delay(MoveRetryDelayMilliseconds * attempt);
            }
        }
    }
}
