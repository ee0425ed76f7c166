/*
 * Tests that drive TelvoroWebsiteService and AppUpdateService against a local WebsiteStandIn,
 * checking both the service results and what the site recorded. Each test resets the database with
 * TestDb.Fresh and may build a small school through SmallSchool. It then starts a site with
 * StartSite, which publishes the site's address in TELVORO_WEBSITE_URL, and calls the service
 * inside a using block so the site stops afterwards. Assertions read the site's recorded sync
 * payload, its suggestions, the mail files it writes, or the update file it serves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelvoroWebsite;
using Zensalix.Models;
using Zensalix.Services;
using Xunit;

namespace Zensalix.Tests
{
    /// <summary>
    /// TelvoroWebsiteService and AppUpdateService against the website's stand-in
    /// (stubs/TelvoroWebsite) on 127.0.0.1, reached through TELVORO_WEBSITE_URL. Sync and mail
    /// start behind the pages' activation and Plus checks, with the service calls.
    /// </summary>
    public class WebsiteTests : IDisposable
    {
        /// <summary>
        /// This address is the only key registered in the site's accounts by StartSite, so only
        /// this pair with Password is accepted.
        /// </summary>
        private const string Email = "admin@school.example";
        private const string Password = "Sirr-2027";

        /// <summary>
        /// Shared settings for the registered account; tests needing a wrong password or an unknown
        /// address build their own instances.
        /// </summary>
        private static readonly TelvoroWebsiteSettings Account =
            new TelvoroWebsiteSettings { Email = Email, Password = Password };

        /// <summary>
        /// The mail test expects exactly two files here, so the directory must hold no older
        /// messages when it runs.
        /// </summary>
        private static string MailDir => Path.Combine(AppPaths.WorkDirectory, "website-mail");

        /// <summary>
        /// xUnit disposes the test class after each test, so the address set by StartSite does not
        /// carry over into the next test.
        /// </summary>
        public void Dispose() => Environment.SetEnvironmentVariable("TELVORO_WEBSITE_URL", null);

        private static WebsiteStandIn StartSite(string updateVersion = "", string updateFile = "")
        {
            // Empty update values are the defaults; only the update test passes a version and a
            // file to serve.
            var options = new WebsiteOptions { MailDirectory = MailDir, UpdateVersion = updateVersion, UpdateFile = updateFile };
            options.Accounts[Email] = Password;
            var site = new WebsiteStandIn(options);
            site.Start();
            // The variable is set after Start so that BaseUrl holds the running site's address.
            Environment.SetEnvironmentVariable("TELVORO_WEBSITE_URL", site.BaseUrl);
            return site;
        }

        /// <summary>
        /// TestSchool's small school with the first two teachers given an address (MailPage's
        /// contacts), and unless told otherwise a saved timetable: one lesson per assignment, each
        /// at its own hour, in the group's and the teacher's timetables.
        /// </summary>
        private static List<Teacher> SmallSchool(bool withTimetable = true)
        {
            // Teachers are reloaded after building, so the addresses are set on the saved rows and
            // saved back.
            TestSchool.BuildSmall();
            var teachers = SchoolDataService.LoadTeachers();
            teachers[0].Email = "t1@school.example";
            teachers[1].Email = "t2@school.example";
            SchoolDataService.SaveTeachers(teachers);
            // Without a timetable the method stops before saving any cells; the sync test relies
            // on this to get a refusal.
            if (!withTimetable)
                return teachers;

            var groups = SchoolDataService.BuildGroups(SchoolDataService.LoadGroupCounts());
            var cells = new List<TimetableCell>();
            foreach (var a in SchoolDataService.LoadAssignments())
            {
                // First throws if an assignment's level and group number match no built group.
                var group = groups.First(g => g.LevelIndex == a.LevelIndex && g.GroupNum == a.GroupNum).Code;
                var teacher = teachers.First(t => t.Id == a.TeacherId).Name;
                // Two cells are added per assignment, so cells.Count / 2 counts the assignments
                // already done: the first assignment gets H1 (count 0), the second H2 (count 2),
                // and so on. Every lesson therefore has its own hour on the same day.
                var hour = "H" + (cells.Count / 2 + 1);
                // Each lesson appears twice with the same subject, teacher and students: once
                // named by the group code and once by the teacher's name.
                foreach (var kind in new[] { TimetableKind.Group, TimetableKind.Teacher })
                    cells.Add(new TimetableCell
                    {
                        Kind = kind, Name = kind == TimetableKind.Group ? group : teacher, DayName = "الأحد", HourName = hour,
                        Subject = SchoolConstants.SubjectNames[a.SubjectIndex], SubjectId = a.SubjectIndex,
                        Teacher = teacher, TeacherId = a.TeacherId, Students = group
                    });
            }
            TimetableService.Save(cells);
            return teachers;
        }

        [Fact]
        public void VerifyAcceptsTheAccountAndRefusesAWrongPassword()
        {
            TestDb.Fresh();
            using (StartSite())
            {
                var ok = TelvoroWebsiteService.VerifyConnection(Account);
                var wrong = TelvoroWebsiteService.VerifyConnection(new TelvoroWebsiteSettings { Email = Email, Password = "wrong-pass" });

                Assert.True(ok.Success, ok.Message);
                // The site's single account is expected to report user id 1.
                Assert.Equal(1, ok.UserId);
                Assert.False(wrong.Success);
                Assert.Equal("البريد الإلكتروني أو كلمة السر غير صحيحة.", wrong.Message);
            }
        }

        [Fact]
        public void PasswordRecoveryAnswersForAKnownAccountOnly()
        {
            TestDb.Fresh();
            using (StartSite())
            {
                Assert.True(TelvoroWebsiteService.RecoverLocalPassword(Account).Success);
                var unknown = TelvoroWebsiteService.RecoverLocalPassword(
                    new TelvoroWebsiteSettings { Email = "other@school.example", Password = Password });
                Assert.False(unknown.Success);
                Assert.False(string.IsNullOrWhiteSpace(unknown.Message));
            }
        }

        [Fact]
        public void SyncSendsTheTeachersAndLessonsOnlyOnceATimetableExists()
        {
            TestDb.Fresh();
            using (var site = StartSite())
            {
                SmallSchool(withTimetable: false);
                // With no saved timetable the sync is refused, and LastSync stays null, showing
                // that nothing reached the site.
                var refused = TelvoroWebsiteService.SyncAll(Account, null);
                Assert.False(refused.Success);
                Assert.Null(site.LastSync(Email));

                // Rebuilding the school adds the timetable, so the same call should now succeed.
                var teachers = SmallSchool();
                var result = TelvoroWebsiteService.SyncAll(Account, null);

                Assert.True(result.Success, result.Message);
                Assert.Equal(teachers.Count, result.TeachersCount);
                Assert.Equal(TimetableService.Load().Count, result.TimetableCellsCount);
                var held = site.LastSync(Email);
                // The site keeps the payload as dictionaries. Teacher names are compared in order,
                // so they must arrive in the same order LoadTeachers returns.
                var names = ((object[])held["teachers"]).Cast<Dictionary<string, object>>().Select(t => (string)t["name"]);
                Assert.Equal(teachers.Select(t => t.Name), names);
                Assert.Equal(result.TimetableCellsCount, ((object[])held["timetable_cells"]).Length);
            }
        }

        [Fact]
        public void SendMailLeavesOneMessageForEachTeacherWithAnAddress()
        {
            TestDb.Fresh();
            var teachers = SmallSchool();
            using (StartSite())
            {
                var result = TelvoroWebsiteService.SyncAndSendTeachersMail(Account, "", "", null);

                Assert.True(result.Success, result.Message);
                // Only the first two teachers have addresses. They each get a mail, and every
                // other teacher is counted as skipped.
                Assert.Equal(2, result.SentCount);
                Assert.Equal(teachers.Count - 2, result.SkippedCount);
                var mails = Directory.GetFiles(MailDir).Select(File.ReadAllText).ToList();
                Assert.Equal(2, mails.Count);
                var lessons = TimetableService.Load().Where(c => c.Kind == TimetableKind.Teacher).ToList();
                foreach (var t in teachers.Take(2))
                {
                    // Exactly one mail must be addressed to each teacher.
                    var mail = Assert.Single(mails, m => m.Contains("To: " + t.Email));
                    foreach (var c in lessons)
                        Assert.Equal(c.TeacherId == t.Id, mail.Contains("الأحد — " + c.HourName + ":"));
                }
            }
        }

        [Fact]
        public void ASuggestionArrives()
        {
            TestDb.Fresh();
            using (var site = StartSite())
            {
                // Both the category's casing and the surrounding spaces are expected to be
                // normalised before storing.
                var result = TelvoroWebsiteService.SendSuggestion(Account, "Feature", "  أقترح طباعة جدول القاعات الشاغرة أسبوعياً  ");

                Assert.True(result.Success, result.Message);
                var kept = Assert.Single(site.Suggestions);
                // The category is stored in lower case, the message trimmed, and the app version
                // is added from GetDisplayVersion.
                Assert.Equal("feature", kept["category"]);
                Assert.Equal("أقترح طباعة جدول القاعات الشاغرة أسبوعياً", kept["message"]);
                Assert.Equal(AppVersionService.GetDisplayVersion(), kept["app_version"]);
            }
        }

        [Fact]
        public async Task ANewerVersionIsOfferedAndDownloadedAndTheSameVersionIsNot()
        {
            TestDb.Fresh();
            var served = Path.Combine(AppPaths.WorkDirectory, "Telvoro-new.exe");
            File.WriteAllBytes(served, new byte[] { (byte)'M', (byte)'Z', 1, 2, 3, 4, 5 });
            var current = AppVersionService.GetDisplayVersion();

            // Serving the current version must not offer an update. This site is disposed before
            // the next one starts.
            using (StartSite(current, served))
                Assert.False(TelvoroWebsiteService.CheckForUpdate().UpdateAvailable);

            // A version above the current one must be offered, together with a download address.
            using (StartSite("99.0.0", served))
            {
                var check = TelvoroWebsiteService.CheckForUpdate();
                Assert.True(check.Success, check.Message);
                Assert.True(check.UpdateAvailable);
                Assert.Equal("99.0.0", check.LatestVersion);

                var target = Path.Combine(AppPaths.WorkDirectory, "update", "Telvoro.download.exe");
                await AppUpdateService.DownloadUpdateAsync(check.DownloadUrl, target, null, CancellationToken.None);
                // The downloaded file must match the served bytes exactly.
                Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(target));
            }
        }
    }
}
