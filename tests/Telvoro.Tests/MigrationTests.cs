/*
 * Confirms that the legacy INI files lying beside the program are read into a brand-new database
 * on first start and then set aside under a .bak suffix. The test writes the three files, creates
 * the database, checks the imported institution, group counts, teachers and timetable cells, and
 * finally deletes both the files and their backups so later tests start clean.
 */
using System.IO;
using System.Linq;
using System.Text;
using Zensalix.Models;
using Zensalix.Services;
using Xunit;

namespace Zensalix.Tests
{
    public class MigrationTests
    {
        /// <summary>
        /// The three legacy INI locations, checked for renaming and removed again afterwards.
        /// </summary>
        private static readonly string[] IniPaths = { AppPaths.SchoolIni, AppPaths.InstitutionIni, AppPaths.TimetableIni };

        [Fact]
        public void IniFilesAreImportedIntoANewDatabaseAndRenamed()
        {
            // The files are written as UTF-8 without a byte order mark, with Arabic values that
            // must arrive unchanged.
            var utf8 = new UTF8Encoding(false);
            File.WriteAllText(AppPaths.InstitutionIni,
                "[Institution]\r\nName=متوسطة الأمير عبد القادر\r\nWilaya=تلمسان\r\n[Print]\r\nTeacherShowSubject=1\r\n", utf8);
            // Group counts are given for levels 1, 2 and 4 only; level 3 has no key.
            File.WriteAllText(AppPaths.SchoolIni,
                "; school data\r\n[Groups]\r\nLevel1=3\r\nLevel2=2\r\nLevel4=1\r\n" +
                "[Teachers]\r\nCount=1\r\nT1_Id=7\r\nT1_Name=أحمد بن علي\r\nT1_Phone=0550123456\r\n", utf8);
            // The timetable cell names its teacher by name only, so the import has to resolve that
            // name to the imported teacher's id.
            File.WriteAllText(AppPaths.TimetableIni,
                "[Timetable]\r\nCount=1\r\nC1_Kind=0\r\nC1_Name=1م1\r\nC1_Day=الأحد\r\nC1_Hour=08:00\r\n" +
                "C1_Subject=الرياضيات\r\nC1_Teacher=أحمد بن علي\r\n", utf8);
            try
            {
                // A new database made with the old files beside the program, as at first start.
                TestDb.Fresh();

                Assert.Equal("متوسطة الأمير عبد القادر", InstitutionService.Load().Name);
                // The missing Level3 key comes back as 0 in the third position.
                Assert.Equal(new[] { 3, 2, 0, 1 }, SchoolDataService.LoadGroupCounts());
                var teacher = Assert.Single(SchoolDataService.LoadTeachers());
                Assert.Equal(7, teacher.Id);
                Assert.Equal("أحمد بن علي", teacher.Name);
                var cell = Assert.Single(TimetableService.Load(), c => c.Kind == TimetableKind.Group);
                Assert.Equal("1م1", cell.Name);
                Assert.Equal("الرياضيات", cell.Subject);
                // The teacher name in the cell was matched to the imported teacher, giving id 7.
                Assert.Equal(7, cell.TeacherId);
                foreach (var path in IniPaths)
                {
                    Assert.False(File.Exists(path));
                    // Each source file is gone and a copy with the same path plus .bak exists.
                    Assert.True(File.Exists(path + ".bak"));
                }
            }
            finally
            {
                // File.Delete does not throw for a missing path, so this cleanup runs whether or
                // not the import got as far as renaming.
                foreach (var path in IniPaths.Concat(IniPaths.Select(p => p + ".bak")))
                    File.Delete(path);
            }
        }
    }
}
