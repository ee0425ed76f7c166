using Zensalix.Services;
using Zensalix.Services.Access;
using Xunit;

namespace Zensalix.Tests
{
    public class StartupTests
    {
        [Fact]
        public void EnsureReadyCreatesTheDatabaseWithTheOfficialSeeds()
        {
            TestDb.Fresh();

            Assert.True(System.IO.File.Exists(AppPaths.Database));
            var curriculum = CurriculumService.Load();
            Assert.True(CurriculumService.LevelWeeklyTotal(curriculum, 0) > 0);
            Assert.True(ScheduleService.Load().DayCount > 0);
        }
    }
}
