/*
 * Runs the institution, group-count, curriculum and tefwij set-up services against a newly made
 * database and checks what they return. Each test starts with TestDb.Fresh, writes through a
 * service's Save method, invalidates DataCache and reads back through Load, so the assertions see
 * stored values rather than cached ones. The curriculum tests also check how out-of-range values
 * come back and how the weekly total text is built. The tefwij tests check that stored options
 * load only while the curriculum gives the subject enough hours.
 */
using System;
using System.Linq;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Services.Access;
using Xunit;

namespace Zensalix.Tests
{
    /// <summary>
    /// Jobs 7 to 11: home page, institution, groups per level, curriculum, tefwij. Each reload
    /// clears DataCache first, so the values come back from the database.
    /// </summary>
    public class SchoolSetupTests
    {
        [Fact]
        public void HomePageReadsTheInstitutionAndTheVersion()
        {
            TestDb.Fresh();

            // No institution row yet: blank details, never null, so the header shows the fallback.
            Assert.Equal(string.Empty, InstitutionService.Load().Name);
            // The expected display version is a literal, so this assertion has to change whenever
            // the application's version does.
            Assert.Equal("3.0.0", AppVersionService.GetDisplayVersion());
            // The update banner shows when CompareVersions(latest, current) > 0.
            Assert.True(AppVersionService.CompareVersions("3.10.0", "3.9.5") > 0);
            // Together with the assertion above: version parts compare as numbers, since 10 beats
            // 9 even though "3.10.0" sorts before "3.9.5" as text. A latest version lower than the
            // current one gives zero or less, so the banner stays hidden.
            Assert.False(AppVersionService.CompareVersions("3.0.0", "3.0.1") > 0);
        }

        [Fact]
        public void InstitutionDetailsAreSavedAsOneRow()
        {
            TestDb.Fresh();
            // The first save stores throwaway details. The second must replace them rather than
            // add a second row.
            InstitutionService.Save(new InstitutionInfo { Name = "أ", Wilaya = "ب", Commune = "ج", Phone = "1" });
            InstitutionService.Save(new InstitutionInfo { Name = "متوسطة الأمل", Wilaya = "وهران", Commune = "السانية", Phone = "041000000" });
            // Without invalidation, Load could hand back the cached object, and the test would not
            // prove the row reached the database.
            DataCache.Invalidate();

            var info = InstitutionService.Load();
            Assert.Equal(new[] { "متوسطة الأمل", "وهران", "السانية", "041000000" },
                new[] { info.Name, info.Wilaya, info.Commune, info.Phone });
            // Counting rows straight through AccessDb shows that the second Save overwrote the row
            // instead of inserting another one.
            Assert.Equal(1, Convert.ToInt32(AccessDb.Scalar("SELECT COUNT(*) FROM Institution")));
        }

        [Fact]
        public void GroupCountsPerLevelAreSavedAndBuildTheGroups()
        {
            TestDb.Fresh();
            // One count per level, in level order. A zero count leaves that level without any
            // groups.
            SchoolDataService.SaveGroupCounts(new[] { 3, 2, 0, 1 });
            DataCache.Invalidate();

            var counts = SchoolDataService.LoadGroupCounts();
            Assert.Equal(new[] { 3, 2, 0, 1 }, counts);
            // Codes are the level number, the letter م, then the group number. Counts {3, 2, 0, 1}
            // give three groups at the first level, two at the second, none at the third and one
            // at the fourth, so no 3م code appears.
            Assert.Equal(new[] { "1م1", "1م2", "1م3", "2م1", "2م2", "4م1" },
                SchoolDataService.BuildGroups(counts).Select(g => g.Code));
        }

        [Fact]
        public void CurriculumEditIsSavedAndTheOfficialResetRestoresIt()
        {
            TestDb.Fresh();
            // The column is located by subject code, so the test does not depend on column order.
            int math = SchoolConstants.SubjectIndexByCode("MATH");
            var table = CurriculumService.Load();
            // The row is the level index and the column is the subject index. The value 7 replaces
            // the official first-level mathematics hours.
            table[0, math].NbCr = 7;
            table[2, 3].NbCr = 2; // AMZ has no hours in the official plan
            CurriculumService.Save(table);
            DataCache.Invalidate();
            Assert.Equal(7, CurriculumService.Load()[0, math].NbCr);

            // ResetButton_Click
            var reset = CurriculumService.CreateEmpty();
            // CreateEmpty gives a zeroed table and ApplyDefault fills in the official plan. Saving
            // that result overwrites both edits made above.
            CurriculumService.ApplyDefault(reset);
            CurriculumService.Save(reset);
            DataCache.Invalidate();

            var back = CurriculumService.Load();
            // 4 is the official first-level mathematics value, so the edit to 7 is gone.
            Assert.Equal(4, back[0, math].NbCr);
            Assert.Equal(0, back[2, 3].NbCr);
            // Weekly totals of the official plan for levels 0 to 3. Any change to the seeded
            // defaults shows up here.
            Assert.Equal(new[] { 28, 28, 27, 28 }, Enumerable.Range(0, 4).Select(l => CurriculumService.LevelWeeklyTotal(back, l)));
        }

        [Fact]
        public void CurriculumClampsStoredValuesAndCountsParallelHalvesOnce()
        {
            TestDb.Fresh();
            var table = CurriculumService.Load();
            table[1, 0].NbCr = 35;
            // Both values are out of range: 35 hours and a negative coefficient.
            table[1, 0].Coef = -2;
            CurriculumService.Save(table);
            DataCache.Invalidate();
            var back = CurriculumService.Load();
            // After the round trip the hours come back capped at 20 and the coefficient raised to
            // 0.
            Assert.Equal((20, 0), (back[1, 0].NbCr, back[1, 0].Coef));

            // TD of AR/MATH and FR/EN and TP of PHY/SNV run side by side: the larger of each pair counts.
            var t = CurriculumService.CreateEmpty();
            t[0, 0].NbTd = 2; t[0, 4].NbTd = 1;
            t[0, 5].NbTp = 2; t[0, 6].NbTp = 1;
            t[0, 9].NbTd = 1;
            t[0, 0].HasRattrapage = true;
            // Worked total: the TD pair in columns 0 and 4 counts max(2, 1) = 2, and the TP pair
            // in columns 5 and 6 counts max(2, 1) = 2. The unpaired TD in column 9 adds 1, giving
            // 5 hours. The catch-up flag is reported as a separate session count, not as hours.
            Assert.Equal("المجموع الأسبوعي: 5 ساعة  +  1 حصة استدراك", CurriculumService.LevelWeeklyTotalText(t, 0));
        }

        [Fact]
        public void TefwijSettingsAreSavedWhenTheCurriculumAllowsThem()
        {
            TestDb.Fresh();
            var table = CurriculumService.Load();
            // Two INFO hours at the fourth level is what lets the INFO option be kept.
            table[3, FacilityConstants.SubjectInfo].NbCr = 2;
            CurriculumService.Save(table);

            FacilityService.SaveTefwijSettings(new TefwijSettings { InfoAssignment = 1, ArtAssignment = 0, TdGrouping = 1 });
            DataCache.Invalidate();

            var s = FacilityService.LoadTefwijSettings();
            // All three values load as saved, because the curriculum now allows them.
            Assert.Equal((1, 0, 1), (s.InfoAssignment, s.ArtAssignment, s.TdGrouping));
        }

        [Fact]
        public void TefwijOptionsAreRefusedWithoutTwoHoursInTheCurriculum()
        {
            TestDb.Fresh();
            // The official plan gives INFO one hour at every level.
            FacilityService.SaveTefwijSettings(new TefwijSettings { InfoAssignment = 1, ArtAssignment = 1, TdGrouping = 2 });
            DataCache.Invalidate();
            var s = FacilityService.LoadTefwijSettings();
            // With the official plan, every option loads as 0 whatever was stored.
            Assert.Equal((0, 0, 0), (s.InfoAssignment, s.ArtAssignment, s.TdGrouping));

            // Two hours of INFO and ART at one level: art sub-groups load with grouping 2.
            var table = CurriculumService.Load();
            table[3, FacilityConstants.SubjectInfo].NbCr = 2;
            table[3, FacilityConstants.SubjectArt].NbCr = 2;
            CurriculumService.Save(table);
            FacilityService.SaveTefwijSettings(new TefwijSettings { InfoAssignment = 1, ArtAssignment = 1, TdGrouping = 0 });
            DataCache.Invalidate();
            // 0 was stored, yet 2 loads: with two ART hours and the art option on, the art
            // sub-group grouping takes over.
            Assert.Equal(2, FacilityService.LoadTefwijSettings().TdGrouping);

            // ART back to one hour: the stored art option no longer loads.
            table = CurriculumService.Load();
            table[3, FacilityConstants.SubjectArt].NbCr = 1;
            CurriculumService.Save(table);
            DataCache.Invalidate();
            s = FacilityService.LoadTefwijSettings();
            // INFO still has two hours, so its option survives. The art option and the grouping it
            // forced both fall back to 0.
            Assert.Equal((1, 0, 0), (s.InfoAssignment, s.ArtAssignment, s.TdGrouping));
        }
    }
}
