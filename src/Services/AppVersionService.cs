using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Zensalix.Services
{
    /// <summary>
    /// The program's own version as shown to the user and sent to the website, and the comparison
    /// the update check uses.
    /// </summary>
    public static class AppVersionService
    {
        /// <summary>
        /// The assembly version as "major.minor.build", with the revision added only when it is
        /// not 0. Example: 3.0.0.0 gives "3.0.0"; 3.1.2.4 gives "3.1.2.4".
        /// </summary>
        public static string GetDisplayVersion()
        {
            var v = typeof(AppVersionService).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
            return v.Revision > 0 ? v.ToString(4) : v.ToString(3);
        }

        /// <summary>
        /// Compares dotted version texts part by part as numbers; a missing part counts as 0 and a
        /// leading "v" is ignored, so "3.0" equals "v3.0.0". Returns a positive number when a is
        /// newer than b, 0 when equal, negative when older. Blank or unreadable parts count as 0.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            var pa = SplitVersion(a);
            var pb = SplitVersion(b);
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < pa.Length ? pa[i] : 0;
                int y = i < pb.Length ? pb[i] : 0;
                if (x != y)
                    return x.CompareTo(y);
            }
            return 0;
        }

        /// <summary>
        /// The architecture of the running process as the website names its downloads: "x64",
        /// "x86", "arm64" or "arm".
        /// </summary>
        public static string GetProcessArchitecture()
        {
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X64: return "x64";
                case Architecture.Arm64: return "arm64";
                case Architecture.Arm: return "arm";
                default: return "x86";
            }
        }

        /// <summary>
        /// Reads the leading digits of each dotted part, so "3.1-beta" gives 3 and 1.
        /// </summary>
        private static int[] SplitVersion(string text)
        {
            var s = (text ?? "").Trim();
            if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(1);
            if (s.Length == 0)
                return new int[0];

            var parts = s.Split('.');
            var result = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                var p = parts[i].Trim();
                int len = 0;
                while (len < p.Length && p[len] >= '0' && p[len] <= '9' && len < 9)
                    len++;
                result[i] = len > 0 ? int.Parse(p.Substring(0, len)) : 0;
            }
            return result;
        }
    }
}
