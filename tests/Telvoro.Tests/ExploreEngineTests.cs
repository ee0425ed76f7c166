using Zensalix.Services;
using Xunit;
namespace Zensalix.Tests
{
    public class ExploreEngineTests
    {
        [Fact]
        public void Explore()
        {
            TestDb.Fresh();
            TestSchool.BuildSmall();
            string msg;
            bool ok = FetExportService.Generate(AppPaths.CurrentFet, out msg);
            System.IO.File.WriteAllText("/tmp/art-engine/explore.txt", ok + "\n" + msg + "\n" + AppPaths.CurrentFet + "\n" + FetRunnerService.FindFetExecutable());
            Assert.True(ok, msg);
        }
    }
}
