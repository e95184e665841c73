/*
 * Replaces a live file with a staged one and keeps the old live file at livePath + ".bak".
 * Whenever the live file is found missing, the backup is moved back into place.
 * PromoteStagedFileWithBackup restores first. It then simply moves the staged file in when no live
 * file exists, and otherwise uses File.Replace. If File.Replace throws IOException while both
 * files still exist, it falls back to two moves, and a failure there puts the backup back before
 * rethrowing.
 */
using System;
using System.IO;

namespace Unbroken.ValtaLor.LocalDb
{
    public static class MetadataFilePromotion
    {
        public static string GetBackupPath(string livePath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(livePath);
            // For example, "ValtaLor.Metadata.db" gives "ValtaLor.Metadata.db.bak".
            return livePath + ".bak";
        }

        public static void PromoteStagedFileWithBackup(string stagedPath, string livePath, string backupPath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(stagedPath);
            ArgumentException.ThrowIfNullOrWhiteSpace(livePath);
            ArgumentException.ThrowIfNullOrWhiteSpace(backupPath);

            // Restoring first means that if only a backup is left, the File.Replace branch below
            // runs and a backup is still kept.
            RestoreBackupIfLiveMissing(livePath, backupPath);

            if (!File.Exists(livePath))
            {
                // With neither a live file nor a backup, the staged file becomes live and no
                // backup is made.
                File.Move(stagedPath, livePath, overwrite: true);
                return;
            }

            try
            {
                // File.Replace overwrites the backup with the old live file and moves the staged
                // file into place. Errors merging attributes or access lists are ignored.
                File.Replace(stagedPath, livePath, backupPath, ignoreMetadataErrors: true);
            }
            catch (IOException)
            {
                RestoreBackupIfLiveMissing(livePath, backupPath);

                // If either file vanished during the failed replace, the state is unclear, so the
                // original exception is rethrown instead of attempting the fallback.
                if (!File.Exists(stagedPath) || !File.Exists(livePath))
                    throw;

                MoveLiveToBackupAndPromoteStagedFile(stagedPath, livePath, backupPath);
            }
        }

        /// <summary>
        /// Does nothing when the live file exists or there is no backup. The backup is moved, not
        /// copied, so no .bak remains afterwards.
        /// </summary>
        public static void RestoreBackupIfLiveMissing(string livePath, string backupPath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(livePath);
            ArgumentException.ThrowIfNullOrWhiteSpace(backupPath);

            if (File.Exists(livePath) || !File.Exists(backupPath))
                return;

            File.Move(backupPath, livePath, overwrite: true);
        }

        private static void MoveLiveToBackupAndPromoteStagedFile(string stagedPath, string livePath, string backupPath)
        {
            try
            {
                if (!File.Exists(livePath))
                {
                    throw new FileNotFoundException(
                        "The live file is missing and cannot be moved to backup.",
                        livePath);
                }

                // If the second move fails, the live path is empty and the old file sits at the
                // backup path. The catch moves it back and rethrows, leaving the staged file where
                // it was.
                MoveFileReplacing(livePath, backupPath);
                File.Move(stagedPath, livePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                RestoreBackupIfLiveMissing(livePath, backupPath);
                throw;
            }
        }

        /// <summary>
        /// Tries an overwriting move first. On IOException, if the source still exists, it deletes
        /// the destination and moves again without overwrite.
        /// </summary>
        private static void MoveFileReplacing(string sourcePath, string destinationPath)
        {
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException(
                    "The source file is missing and cannot replace the destination.",
                    sourcePath);
            }

            try
            {
                File.Move(sourcePath, destinationPath, overwrite: true);
            }
            catch (IOException)
            {
                if (!File.Exists(sourcePath))
                    throw;

                if (File.Exists(destinationPath))
                    File.Delete(destinationPath);

                File.Move(sourcePath, destinationPath);
            }
        }
    }
}
