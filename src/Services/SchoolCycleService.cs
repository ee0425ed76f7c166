/*
 * Maps a school cycle key to the labels shown for it, and fixes the program's current cycle from
 * the assembly's SchoolCycle metadata. Every key first goes through NormalizeKey, so English keys,
 * Arabic singular and plural words, and any unrecognised text all resolve to one of the three
 * entries, with the middle cycle as the fallback. The current cycle is resolved once, on first
 * access, and then reused.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Zensalix.Services
{
    public sealed class SchoolCycleInfo
    {
        public string Key { get; set; }
        public string LabelPlural { get; set; }
        public string PhaseLabel { get; set; }
        public string WindowTitle { get; set; }
        public string ProductDescription { get; set; }
    }

    public static class SchoolCycleService
    {
        public const string Primary = "primary";
        public const string Middle = "middle";
        public const string Secondary = "secondary";

        private static readonly SchoolCycleInfo[] AllCycles = new SchoolCycleInfo[]
        {
            new SchoolCycleInfo
            {
                Key = Primary,
                LabelPlural = "الابتدائيات",
                PhaseLabel = "الطور الابتدائي",
                WindowTitle = "حصة - جداول استعمال الزمن للابتدائيات",
                ProductDescription = "جداول استعمال الزمن للابتدائيات"
            },
            new SchoolCycleInfo
            {
                Key = Middle,
                LabelPlural = "المتوسطات",
                PhaseLabel = "الطور المتوسط",
                WindowTitle = "حصة - جداول استعمال الزمن للمتوسطات",
                ProductDescription = "جداول استعمال الزمن للمتوسطات"
            },
            new SchoolCycleInfo
            {
                Key = Secondary,
                LabelPlural = "الثانويات",
                PhaseLabel = "الطور الثانوي",
                WindowTitle = "حصة - جداول استعمال الزمن للثانويات",
                ProductDescription = "جداول استعمال الزمن للثانويات"
            }
        };

        /// <summary>
        /// Lazy puts off reading the assembly metadata until Current is first used; in its default
        /// mode Lazy&lt;T&gt; runs ResolveCurrent only once, even under concurrent access.
        /// </summary>
        private static readonly Lazy<SchoolCycleInfo> CurrentLazy = new Lazy<SchoolCycleInfo>(ResolveCurrent);

        public static SchoolCycleInfo Current => CurrentLazy.Value;

        public static string CurrentKey => Current.Key;

        public static SchoolCycleInfo Get(string key)
        {
            key = NormalizeKey(key);
            // NormalizeKey always returns one of the three constants, so the lookup finds an
            // entry; the Middle fallback covers a key that still matches nothing.
            var item = AllCycles.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
            return item ?? AllCycles.First(c => c.Key == Middle);
        }

        public static string NormalizeKey(string key)
        {
            // Null becomes an empty string, and the input is trimmed and lower-cased first, so "
            // Primary " maps to primary; empty or unknown text maps to middle.
            key = (key ?? "").Trim().ToLowerInvariant();
            if (key == Primary || key == "ابتدائي" || key == "ابتدائيات")
                return Primary;
            if (key == Secondary || key == "ثانوي" || key == "ثانويات")
                return Secondary;
            return Middle;
        }

        private static SchoolCycleInfo ResolveCurrent()
        {
            return Get(ReadAssemblyMetadata("SchoolCycle"));
        }

        private static string ReadAssemblyMetadata(string name)
        {
            try
            {
                // Attribute keys are matched case-insensitively. A missing attribute, a null value
                // or any exception yields an empty string, which Get turns into the middle cycle.
                var attr = typeof(SchoolCycleService).Assembly
                    .GetCustomAttributes<AssemblyMetadataAttribute>()
                    .FirstOrDefault(a => string.Equals(a.Key, name, StringComparison.OrdinalIgnoreCase));
                return attr?.Value ?? "";
            }
            catch
            {
                return "";
            }
        }
    }
}
