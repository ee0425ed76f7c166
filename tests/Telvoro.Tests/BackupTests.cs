/*
 * Drives the database backup service through creating, restoring and deleting archives, the
 * activation gate on automatic backups, and refusing bad restore sources. Every test starts from
 * TestDb.Fresh() and opens an ArchiveScope before touching archives. That scope deletes, when
 * disposed, only the backup files and folders that appeared during the test, so archives already
 * on the machine survive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Services.Access;
using Xunit;

namespace Zensalix.Tests
{
    /// <summary>
    /// The archive tab's service calls, as the page makes them after its activation check.
    /// Backups go to telvoro_save on the drive root; each test removes what it made there.
    /// </summary>
    public class BackupTests
    {
        [Fact]
        public void BackupCopiesTheLiveDatabaseAndTheListShowsIt()
        {
            TestDb.Fresh();
            using var archives = new ArchiveScope();

            var result = DatabaseBackupService.CreateBackup("manual");

            Assert.True(result.Success, result.Message);
            Assert.Equal(DatabaseBackupService.GetPrimaryBackupDirectory(false), Path.GetDirectoryName(result.BackupPath));
            // A SQLite database file begins with the header text "SQLite format 3" and a NUL byte.
            // Reading the first 15 bytes as ASCII therefore shows the copy is a real SQLite file,
            // not an empty or cut-off one.
            Assert.Equal("SQLite format 3", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(result.BackupPath), 0, 15));
            Assert.Contains(DatabaseBackupService.ListBackups(), b => b.FilePath == result.BackupPath);
        }

        [Fact]
        public void RestorePutsTheChosenCopyBackAndKeepsTheSafetyCopy()
        {
            TestDb.Fresh();
            using var archives = new ArchiveScope();
            // One name is saved before the backup and another after it, so only a real restore
            // makes the query below return the first name.
            InstitutionService.Save(new InstitutionInfo { Name = "قبل" });
            Assert.True(DatabaseBackupService.CreateBackup("manual").Success);
            InstitutionService.Save(new InstitutionInfo { Name = "بعد" });

            // The asserts below expect the first listed entry to be the copy made just above.
            var result = DatabaseBackupService.RestoreBackup(DatabaseBackupService.ListBackups()[0].FilePath);

            Assert.True(result.Success, result.Message);
            Assert.True(result.RestartRequired);
            // The live database's safety copy is left beside it after the restore.
            Assert.True(File.Exists(AppPaths.Database + ".pre-restore.bak"));
            Assert.Equal("قبل", AccessDb.Scalar("SELECT Name FROM Institution WHERE Id=1"));
        }

        [Fact]
        public void DeleteAllRemovesTheArchives()
        {
            TestDb.Fresh();
            using var archives = new ArchiveScope();
            Assert.True(DatabaseBackupService.CreateBackup("manual").Success);

            Assert.True(DatabaseBackupService.DeleteAllArchives().Success);
            Assert.Empty(DatabaseBackupService.ListBackups());
            // A second call, with nothing left to delete, is checked only for its message: the
            // text for no archive files.
            Assert.Equal("لا توجد ملفات أرشيف للحذف.", DatabaseBackupService.DeleteAllArchives().Message);
        }

        [Fact]
        public void AutomaticBackupsDoNothingWhileNotActivated()
        {
            TestDb.Fresh();
            using var archives = new ArchiveScope();
            Assert.False(ActivationService.IsActivated());
            // Daily automatic backups are switched on, a session is begun and data is changed, so
            // both automatic paths have a change to save.
            DatabaseBackupService.SaveSettings(new DatabaseBackupSettings { AutoEnabled = true, Schedule = "daily" });
            DatabaseBackupService.BeginSession();
            InstitutionService.Save(new InstitutionInfo { Name = "تغيير" });

            DatabaseBackupService.RunAutoBackupIfDue();
            DatabaseBackupService.RunBackupOnExitIfNeeded();

            // Neither call may leave a new backup file, and the summary still reads as if no
            // backup was ever made.
            Assert.Empty(archives.NewFiles());
            Assert.Equal("لم تُنشأ نسخة احتياطية بعد.", DatabaseBackupService.FormatLastBackupSummary());
        }

        [Fact]
        public void MissingForeignOrDamagedBackupIsRefused()
        {
            TestDb.Fresh();
            using var archives = new ArchiveScope();
            // The damaged file is written into this folder further down, so the folder must exist
            // by then.
            var dir = DatabaseBackupService.GetPrimaryBackupDirectory(true);

            // A name in the backup pattern that points to no file gives the not-found message.
            var missing = DatabaseBackupService.RestoreBackup(Path.Combine(dir, "telvoro_backup_1999-01-01_00-00-00.db"));
            Assert.False(missing.Success);
            Assert.Equal("ملف النسخة الاحتياطية غير موجود.", missing.Message);

            // A real copy of the live database, named like a backup but lying in the app folder,
            // is refused for its place alone.
            var foreign = Path.Combine(AppPaths.AppDirectory, "telvoro_backup_1999-01-01_00-00-00.db");
            File.Copy(AppPaths.Database, foreign, true);
            try
            {
                Assert.Equal("الملف المختار ليس من مجلدات الأرشيف المعتمدة.", DatabaseBackupService.RestoreBackup(foreign).Message);
            }
            finally
            {
                File.Delete(foreign);
            }

            // Garbage inside the archive folder passes the folder check and fails in the restore
            // itself, and the safety copy is still there afterwards.
            var damaged = Path.Combine(dir, "telvoro_backup_1999-01-01_00-00-00.accdb");
            File.WriteAllText(damaged, "not an Access database");
            var result = DatabaseBackupService.RestoreBackup(damaged);
            Assert.False(result.Success);
            Assert.StartsWith("تعذّر استرجاع النسخة:", result.Message);
            Assert.True(File.Exists(AppPaths.Database + ".pre-restore.bak"));
        }

        /// <summary>Removes the archives and telvoro_save folders that a test made.</summary>
        private sealed class ArchiveScope : IDisposable
        {
            /// <summary>
            /// Snapshot of the backup folders that exist when the scope is created.
            /// </summary>
            private readonly List<string> _dirs = DatabaseBackupService.GetAllBackupDirectories(false);
            /// <summary>
            /// Snapshot of the backup files present before the test; NewFiles is measured against
            /// this set.
            /// </summary>
            private readonly HashSet<string> _files = new HashSet<string>(AllFiles());

            public List<string> NewFiles() => AllFiles().Where(f => !_files.Contains(f)).ToList();

            private static IEnumerable<string> AllFiles() =>
                DatabaseBackupService.GetAllBackupDirectories(false).SelectMany(d => Directory.GetFiles(d, "telvoro_backup_*"));

            public void Dispose()
            {
                // Files are deleted first so that a folder the test created can become empty and
                // be removed. Folders that existed before the test are never deleted, even when
                // empty.
                NewFiles().ForEach(File.Delete);
                foreach (var dir in DatabaseBackupService.GetAllBackupDirectories(false).Except(_dirs))
                    if (!Directory.EnumerateFileSystemEntries(dir).Any())
                        Directory.Delete(dir);
            }
        }
    }
}
