using System.IO;
using Zensalix.Services;
using Zensalix.Services.Access;

namespace Zensalix.Tests
{
    /// <summary>
    /// Gives each test a new database in the program's own place (AppPaths, beside the test
    /// assembly), made the way Application_Startup makes it.
    /// </summary>
    internal static class TestDb
    {
        public static void Fresh()
        {
            AccessDb.CloseForMaintenance();
            if (Directory.Exists(AppPaths.DataDirectory))
                Directory.Delete(AppPaths.DataDirectory, true);
            if (Directory.Exists(AppPaths.WorkDirectory))
                Directory.Delete(AppPaths.WorkDirectory, true);
            AccessDb.EnsureReady();
            AccessDb.NotifyDataChanged();
            AppPaths.EnsureWorkDirectories();
        }
    }
}
