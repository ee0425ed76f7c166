/*
 * Creates, lists, restores and deletes copies of the application database in a fixed-named save
 * folder at the root of each ready fixed or removable drive. Settings and the last daily and
 * weekly backup times are stored as meta keys through AccessDb. RunAutoBackupIfDue compares those
 * times with the clock, while BeginSession snapshots the data revision so that
 * RunBackupOnExitIfNeeded copies only when something changed during the session. CreateBackup and
 * RestoreBackup close the database for maintenance before touching files, and both reopen it when
 * an exception is caught. Listing reads only the first folder holding backup files, and it checks
 * the drive the program runs from first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Zensalix.Services.Access;

namespace Zensalix.Services;

/// <summary>
/// LoadSettings and SaveSettings keep Schedule to "daily" or "weekly" and treat any other value as
/// daily.
/// </summary>
public sealed class DatabaseBackupSettings
{
    public bool AutoEnabled { get; set; }
    public string Schedule { get; set; } = "daily";
}

public sealed class DatabaseBackupEntry
{
    public string FilePath { get; set; }
    public string FileName { get; set; }
    public DateTime CreatedLocal { get; set; }
    public long SizeBytes { get; set; }

    public string DisplaySize
    {
        get
        {
            // Thresholds use binary units, where 1_048_576 is 1024×1024. For example, 1_572_864
            // bytes shows as 1.5 MB, 2048 as 2 KB, and 1023 stays 1023 B.
            if (SizeBytes >= 1_048_576)
                return (SizeBytes / 1_048_576.0).ToString("0.##", CultureInfo.InvariantCulture) + " MB";
            if (SizeBytes >= 1024)
                return (SizeBytes / 1024.0).ToString("0.##", CultureInfo.InvariantCulture) + " KB";
            return SizeBytes + " B";
        }
    }
}

/// <summary>
/// Only a successful restore sets RestartRequired. Message carries the user-facing text on both
/// success and failure, and BackupPath is filled only by CreateBackup.
/// </summary>
public sealed class DatabaseBackupResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string BackupPath { get; set; } = "";
    public bool RestartRequired { get; set; }
}

public static class DatabaseBackupService
{
    /// <summary>Subfolder name on the disk root (e.g. D:\telvoro_save).</summary>
    public const string SaveFolderName = "telvoro_save";

    /// <summary>
    /// Flags are stored under these meta keys as "1"/"0", and times as round-trip ("o") UTC
    /// strings.
    /// </summary>
    private const string MetaAutoEnabled = "BackupAutoEnabled";
    private const string MetaSchedule = "BackupSchedule";
    private const string MetaLastDailyUtc = "BackupLastDailyUtc";
    private const string MetaLastWeeklyUtc = "BackupLastWeeklyUtc";

    /// <summary>
    /// Both extensions are matched, so older .accdb archives are listed, counted, restored and
    /// deleted alongside .db copies. CreateBackup itself writes only .db files.
    /// </summary>
    private static readonly string[] BackupFilePatterns = { "telvoro_backup_*.db", "telvoro_backup_*.accdb" };

    /// <summary>
    /// A value of -1 means BeginSession has not run, and then HasSessionChanges returns false.
    /// _exitBackupDone is an int so that Interlocked can switch it atomically from 0 to 1.
    /// </summary>
    private static long _sessionStartRevision = -1;
    private static int _exitBackupDone;

    /// <summary>Snapshot of the data revision for the exit backup.</summary>
    public static void BeginSession()
    {
        // Call this before any session edits. It also re-arms the exit backup by resetting the
        // flag to 0.
        _sessionStartRevision = AccessDb.DataRevision;
        Interlocked.Exchange(ref _exitBackupDone, 0);
    }

    public static bool HasSessionChanges()
    {
        // For example, a start revision of 5 and a current revision of 7 report changes. Equal
        // revisions, or a missing snapshot, report none.
        return _sessionStartRevision >= 0 && AccessDb.DataRevision > _sessionStartRevision;
    }

    /// <summary>Runs once before the process exits (if auto backup is on and data changed).</summary>
    public static void RunBackupOnExitIfNeeded()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and continues.
        // Later calls, including concurrent ones, return at once, and the one chance is used up
        // even when a check below returns early.
        if (Interlocked.Exchange(ref _exitBackupDone, 1) != 0)
            return;

        try
        {
            if (!ActivationService.IsActivated())
                return;
            if (!LoadSettings().AutoEnabled)
                return;
            if (!HasSessionChanges())
                return;
            if (!File.Exists(AppPaths.Database))
                return;

            // The "exit" trigger also stamps the last-run time of the configured schedule, which
            // can make RunAutoBackupIfDue skip its run on the next start.
            CreateBackup("exit");
        }
        catch
        {
            // Never block app exit
        }
    }

    public static DatabaseBackupSettings LoadSettings()
    {
        // Missing or unknown values fall back to daily. For example, " Weekly " becomes "weekly"
        // and "monthly" becomes "daily". AutoEnabled is on only for the exact string "1".
        var schedule = (AccessDb.GetMeta(MetaSchedule, "daily") ?? "daily").Trim().ToLowerInvariant();
        if (schedule != "weekly")
            schedule = "daily";

        return new DatabaseBackupSettings
        {
            AutoEnabled = AccessDb.GetMeta(MetaAutoEnabled, "0") == "1",
            Schedule = schedule
        };
    }

    public static void SaveSettings(DatabaseBackupSettings settings)
    {
        // A null argument saves the defaults: auto off and daily. The schedule comparison ignores
        // case but not surrounding spaces, so " weekly" is saved as daily.
        settings ??= new DatabaseBackupSettings();
        var schedule = string.Equals(settings.Schedule, "weekly", StringComparison.OrdinalIgnoreCase)
            ? "weekly"
            : "daily";

        AccessDb.SetMeta(MetaAutoEnabled, settings.AutoEnabled ? "1" : "0");
        AccessDb.SetMeta(MetaSchedule, schedule);
    }

    /// <summary>Folder path on a drive root: R:\ → R:\telvoro_save</summary>
    private static string GetSaveFolderOnDriveRoot(string driveRoot)
    {
        // A blank root returns an empty string instead of a relative path that would resolve under
        // the current directory.
        if (string.IsNullOrWhiteSpace(driveRoot))
            return "";
        // A bare "D:" would combine to the drive-relative "D:telvoro_save", so the separator is
        // added first to get "D:\telvoro_save".
        if (driveRoot.Length >= 2 && driveRoot[1] == ':' && driveRoot[driveRoot.Length - 1] != Path.DirectorySeparatorChar
            && driveRoot[driveRoot.Length - 1] != Path.AltDirectorySeparatorChar)
        {
            driveRoot += Path.DirectorySeparatorChar;
        }
        return Path.Combine(driveRoot, SaveFolderName);
    }

    /// <summary>All ready fixed/removable drives → <c>X:\telvoro_save</c> for each drive letter.</summary>
    public static List<string> GetAllBackupDirectories(bool createMissing = true)
    {
        var dirs = new List<string>();
        // Network, optical and other drive types are skipped, and so are drives that are not
        // ready. An exception on one drive, such as a failed folder creation, drops only that
        // drive.
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)
                continue;
            if (!drive.IsReady)
                continue;
            try
            {
                var root = drive.RootDirectory.FullName;
                if (string.IsNullOrWhiteSpace(root))
                    continue;
                var folder = GetSaveFolderOnDriveRoot(root);
                // With createMissing, the folder is created on every qualifying drive as a side
                // effect. Without it, only drives that already have the folder are returned.
                if (createMissing)
                    Directory.CreateDirectory(folder);
                else if (!Directory.Exists(folder))
                    continue;
                dirs.Add(folder);
            }
            catch
            {
                // ignore drive/folder errors
            }
        }

        // A case-insensitive sort gives callers a stable order, for example C:\telvoro_save before
        // R:\telvoro_save.
        return dirs
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Multi-line list of every backup folder path (for restart notices).</summary>
    public static string FormatBackupLocationsSummary()
    {
        // Existing folders are tried first, so the summary creates folders only when none exist
        // yet. A fixed message is returned when no drive qualifies at all.
        var dirs = GetAllBackupDirectories(createMissing: false);
        if (dirs.Count == 0)
        {
            dirs = GetAllBackupDirectories(createMissing: true);
            if (dirs.Count == 0)
                return "لا يوجد قرص جاهز للحفظ حالياً.";
        }

        return string.Join(Environment.NewLine, dirs.Select(d => "• " + d));
    }

    /// <summary>Primary backup folder: program drive root (e.g. R:\telvoro_save), else first ready drive.</summary>
    public static string GetPrimaryBackupDirectory(bool createMissing = true)
    {
        // The order of choice is: the save folder on the drive holding AppPaths.AppDirectory, then
        // the first folder in the sorted drive list, then the system drive root.
        var rootPath = Path.GetPathRoot(AppPaths.AppDirectory);
        if (!string.IsNullOrWhiteSpace(rootPath))
        {
            var primary = GetSaveFolderOnDriveRoot(rootPath);
            if (createMissing)
            {
                try
                {
                    Directory.CreateDirectory(primary);
                    return primary;
                }
                catch
                {
                    // fall through
                }
            }
            else if (Directory.Exists(primary))
            {
                return primary;
            }
        }

        // The loop returns the first element, or falls through when the list is empty.
        var dirs = GetAllBackupDirectories(createMissing);
        foreach (var d in dirs)
            return d;

        // In lookup-only mode an empty string means no existing folder was found.
        if (!createMissing)
            return "";

        // C:\ is assumed when the system drive root is unknown. The path is returned even if
        // creating it failed.
        var fallbackRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        var fallback = GetSaveFolderOnDriveRoot(fallbackRoot);
        try
        {
            Directory.CreateDirectory(fallback);
        }
        catch
        {
            // ignore
        }

        return fallback;
    }

    private static IEnumerable<string> GetBackupListDirectoryCandidates()
    {
        // The program drive's folder is yielded first and the other drives follow in sorted order.
        // The set drops the repeat when the program drive also appears in the full list.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rootPath = Path.GetPathRoot(AppPaths.AppDirectory);
        if (!string.IsNullOrWhiteSpace(rootPath))
        {
            var primary = GetSaveFolderOnDriveRoot(rootPath);
            if (Directory.Exists(primary) && seen.Add(primary))
                yield return primary;
        }

        foreach (var dir in GetAllBackupDirectories(createMissing: false))
        {
            if (seen.Add(dir))
                yield return dir;
        }
    }

    /// <summary>First folder (on any drive) that currently has backup files.</summary>
    public static string GetBackupListDirectory(bool createMissing = false)
    {
        // Stops at the first candidate with at least one backup file, so backups on later drives
        // stay unlisted while an earlier folder has any. With createMissing and no files anywhere,
        // the primary folder is created and returned.
        foreach (var dir in GetBackupListDirectoryCandidates())
        {
            if (CountBackupFiles(dir) > 0)
                return dir;
        }

        if (createMissing)
            return GetPrimaryBackupDirectory(createMissing: true);

        return "";
    }

    public static List<DatabaseBackupEntry> ListBackups()
    {
        // Only one folder is read. Entries are sorted newest first by file last-write time, not by
        // the timestamp in the file name.
        var dir = GetBackupListDirectory(createMissing: false);
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            return new List<DatabaseBackupEntry>();

        var list = new List<DatabaseBackupEntry>();
        foreach (var file in EnumerateBackupFiles(dir))
        {
            try
            {
                var info = new FileInfo(file);
                list.Add(new DatabaseBackupEntry
                {
                    FilePath = file,
                    FileName = info.Name,
                    CreatedLocal = info.LastWriteTime,
                    SizeBytes = info.Length
                });
            }
            catch
            {
                // skip unreadable files
            }
        }

        return list.OrderByDescending(x => x.CreatedLocal).ToList();
    }

    public static DatabaseBackupResult CreateBackup(string trigger = "manual")
    {
        // Every drive's save folder gets a copy under one name holding the local time to the
        // second. A second backup within the same second finds the file already present and,
        // because overwrite is false, records an error for that folder instead of replacing the
        // file.
        if (!File.Exists(AppPaths.Database))
            return Fail("ملف قاعدة البيانات غير موجود.");

        var dirs = GetAllBackupDirectories(createMissing: true);
        if (dirs.Count == 0)
            return Fail("لا يوجد قرص متاح لإنشاء مجلد " + SaveFolderName + ".");

        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        var fileName = "telvoro_backup_" + stamp + ".db";
        var paths = new List<string>();
        var errors = new List<string>();

        try
        {
            // The copy loop runs between CloseForMaintenance and ReopenAfterMaintenance. The catch
            // below also reopens, so a throw before the reopen does not leave the database closed.
            AccessDb.CloseForMaintenance();

            foreach (var dir in dirs)
            {
                var target = Path.Combine(dir, fileName);
                // Per-folder failures are collected rather than thrown, so one full or read-only
                // drive does not stop copies to the others.
                try
                {
                    File.Copy(AppPaths.Database, target, overwrite: false);
                    paths.Add(target);
                }
                catch (Exception ex)
                {
                    errors.Add(target + ": " + ex.Message);
                }
            }

            AccessDb.ReopenAfterMaintenance();

            // At least one copy is needed for success, and the failure message lists each failed
            // target.
            if (paths.Count == 0)
                return Fail("تعذّر الحفظ على أي قرص:\n" + string.Join("\n", errors));

            // The trigger decides which last-run time is stamped. "daily" and "weekly" stamp their
            // own key, and "exit" stamps the key of the configured schedule. Any other value, such
            // as the default "manual", stamps both, which postpones both automatic schedules.
            if (string.Equals(trigger, "daily", StringComparison.OrdinalIgnoreCase))
                AccessDb.SetMeta(MetaLastDailyUtc, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            else if (string.Equals(trigger, "weekly", StringComparison.OrdinalIgnoreCase))
                AccessDb.SetMeta(MetaLastWeeklyUtc, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            else if (string.Equals(trigger, "exit", StringComparison.OrdinalIgnoreCase))
            {
                var nowUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                var schedule = LoadSettings().Schedule;
                if (string.Equals(schedule, "weekly", StringComparison.OrdinalIgnoreCase))
                    AccessDb.SetMeta(MetaLastWeeklyUtc, nowUtc);
                else
                    AccessDb.SetMeta(MetaLastDailyUtc, nowUtc);
            }
            else
            {
                var nowUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                AccessDb.SetMeta(MetaLastDailyUtc, nowUtc);
                AccessDb.SetMeta(MetaLastWeeklyUtc, nowUtc);
            }

            var detail = "تم الحفظ في " + paths.Count + " موقع/مواقع:\n" + string.Join("\n", paths);
            if (errors.Count > 0)
                detail += "\n\nتعذّر على:\n" + string.Join("\n", errors);

            // BackupPath reports the first successful copy in the sorted folder order.
            return new DatabaseBackupResult
            {
                Success = true,
                Message = detail,
                BackupPath = paths[0]
            };
        }
        catch (Exception ex)
        {
            try
            {
                AccessDb.ReopenAfterMaintenance();
            }
            catch
            {
                // ignore
            }

            return Fail("تعذّر إنشاء النسخة الاحتياطية:\n" + ex.Message);
        }
    }

    public static DatabaseBackupResult RestoreBackup(string backupPath)
    {
        // The trimmed path must name an existing file that has a backup file name and sits inside
        // a folder named SaveFolderName.
        backupPath = (backupPath ?? "").Trim();
        if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
            return Fail("ملف النسخة الاحتياطية غير موجود.");

        // Restore is limited to files named like backups inside a folder called telvoro_save.
        if (!IsManagedBackupPath(backupPath))
            return Fail("الملف المختار ليس من مجلدات الأرشيف المعتمدة.");

        // Before anything is replaced, the live database is copied beside itself with the
        // .pre-restore.bak suffix, overwriting any earlier one.
        var safetyPath = AppPaths.Database + ".pre-restore.bak";
        var ext = Path.GetExtension(backupPath);

        try
        {
            AccessDb.CloseForMaintenance();

            if (File.Exists(AppPaths.Database))
                File.Copy(AppPaths.Database, safetyPath, overwrite: true);

            // A .accdb archive is imported by the migrator into a fresh database instead of being
            // copied, which is why the connection is reopened before the import. A .db backup is
            // copied straight over the live file.
            if (string.Equals(ext, ".accdb", StringComparison.OrdinalIgnoreCase))
            {
                // Old archive: drop current live db and migrate this .accdb only.
                if (File.Exists(AppPaths.Database))
                    File.Delete(AppPaths.Database);

                AccessDb.ReopenAfterMaintenance();
                AccdbToSqliteMigrator.ImportFrom(backupPath, false);
                AccessDb.NotifyDataChanged();
            }
            else
            {
                File.Copy(backupPath, AppPaths.Database, overwrite: true);
            }

            return new DatabaseBackupResult
            {
                Success = true,
                RestartRequired = true,
                Message = "تم استرجاع قاعدة البيانات.\nسيتم إعادة تشغيل البرنامج لتطبيق التغييرات."
            };
        }
        catch (Exception ex)
        {
            try
            {
                AccessDb.ReopenAfterMaintenance();
            }
            catch
            {
                // ignore
            }

            return Fail("تعذّر استرجاع النسخة:\n" + ex.Message);
        }
    }

    /// <summary>
    /// Deletes every matching file in every existing save folder on all drives, not only the
    /// listing folder. Success is true exactly when at least one file was deleted: the no-files
    /// case returns early, and errors with zero deletions give false.
    /// </summary>
    public static DatabaseBackupResult DeleteAllArchives()
    {
        int deleted = 0;
        var errors = new List<string>();

        foreach (var dir in GetAllBackupDirectories(createMissing: false))
        {
            if (!Directory.Exists(dir))
                continue;

            foreach (var file in EnumerateBackupFiles(dir))
            {
                try
                {
                    File.Delete(file);
                    deleted++;
                }
                catch (Exception ex)
                {
                    errors.Add(file + ": " + ex.Message);
                }
            }
        }

        if (deleted == 0 && errors.Count == 0)
            return Fail("لا توجد ملفات أرشيف للحذف.");

        var msg = deleted > 0 ? "تم حذف " + deleted + " ملف/ملفات أرشيف." : "لم يُحذف أي ملف.";
        if (errors.Count > 0)
            msg += "\n\nأخطاء:\n" + string.Join("\n", errors);

        return new DatabaseBackupResult
        {
            Success = deleted > 0 || errors.Count == 0,
            Message = msg
        };
    }

    public static void RunAutoBackupIfDue()
    {
        try
        {
            if (!ActivationService.IsActivated())
                return;
            var settings = LoadSettings();
            if (!settings.AutoEnabled)
                return;
            if (!File.Exists(AppPaths.Database))
                return;

            // The weekly check is due when no time is recorded or when at least seven full days
            // have passed, so a backup at 09:00 is due again from 09:00 seven days later.
            var now = DateTime.Now;
            if (string.Equals(settings.Schedule, "weekly", StringComparison.OrdinalIgnoreCase))
            {
                var last = ParseUtc(AccessDb.GetMeta(MetaLastWeeklyUtc, ""));
                if (last == DateTime.MinValue || (now - last.ToLocalTime()).TotalDays >= 7)
                    CreateBackup("weekly");
                return;
            }

            // The daily check compares calendar dates, so a backup made late one evening makes the
            // first start on the next day due.
            var lastDaily = ParseUtc(AccessDb.GetMeta(MetaLastDailyUtc, ""));
            if (lastDaily == DateTime.MinValue || lastDaily.ToLocalTime().Date < now.Date)
                CreateBackup("daily");
        }
        catch
        {
            // Never block app start
        }
    }

    /// <summary>
    /// Whichever stamps exist are shown in local time. A manual backup sets both stamps, so both
    /// lines appear after one.
    /// </summary>
    public static string FormatLastBackupSummary()
    {
        var daily = ParseUtc(AccessDb.GetMeta(MetaLastDailyUtc, ""));
        var weekly = ParseUtc(AccessDb.GetMeta(MetaLastWeeklyUtc, ""));
        if (daily == DateTime.MinValue && weekly == DateTime.MinValue)
            return "لم تُنشأ نسخة احتياطية بعد.";

        var parts = new List<string>();
        if (daily != DateTime.MinValue)
            parts.Add("آخر نسخة يومية: " + daily.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        if (weekly != DateTime.MinValue)
            parts.Add("آخر نسخة أسبوعية: " + weekly.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));

        return string.Join(" · ", parts);
    }

    private static bool IsManagedBackupPath(string backupPath)
    {
        try
        {
            // GetFullPath resolves relative input first. The name must start with the backup
            // prefix and end in .db or .accdb, and any path exception counts as not managed.
            var full = Path.GetFullPath(backupPath);
            var name = Path.GetFileName(full);
            if (string.IsNullOrWhiteSpace(name)
                || !name.StartsWith("telvoro_backup_", StringComparison.OrdinalIgnoreCase)
                || (!name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
                    && !name.EndsWith(".accdb", StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            var folder = Path.GetDirectoryName(full);
            if (string.IsNullOrWhiteSpace(folder))
                return false;
            // Only the parent folder's name is checked, not its drive or depth, so any telvoro_save
            // folder qualifies.
            var folderName = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return string.Equals(folderName, SaveFolderName, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static IEnumerable<string> EnumerateBackupFiles(string dir)
    {
        // Each pattern's files are read into an array first, because C# does not allow yield
        // inside a try that has a catch. A folder that cannot be read is skipped for that pattern
        // only.
        foreach (var pattern in BackupFilePatterns)
        {
            string[] files;
            try
            {
                files = Directory.GetFiles(dir, pattern, SearchOption.TopDirectoryOnly);
            }
            catch
            {
                continue;
            }

            foreach (var file in files)
                yield return file;
        }
    }

    /// <summary>
    /// Counts every match. The only caller shown tests the count for greater than zero.
    /// </summary>
    private static int CountBackupFiles(string dir)
    {
        int count = 0;
        foreach (var _ in EnumerateBackupFiles(dir))
            count++;
        return count;
    }

    /// <summary>
    /// Text is read as UTC (AssumeUniversal with AdjustToUniversal), so ToLocalTime converts the
    /// result correctly. Blank or unparseable text gives DateTime.MinValue, which callers treat as
    /// never.
    /// </summary>
    private static DateTime ParseUtc(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return DateTime.MinValue;
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
            return dt;
        return DateTime.MinValue;
    }

    private static DatabaseBackupResult Fail(string message)
    {
        return new DatabaseBackupResult { Success = false, Message = message };
    }
}
