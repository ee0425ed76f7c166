/*
 * Central tables and rules for the four levels and fourteen subjects: codes, names and indices
 * that other files index into, plus helpers for teacher eligibility and group codes. The Subject
 * constants are positions in SubjectCodes and SubjectNames. History, geography and civics form the
 * social studies set, so teacher counts fold them into one HIST row, and eligibility lets related
 * subject flags stand in for one another.
 */
using System;

namespace Zensalix.Models
{
    public static class SchoolConstants
    {
        public const int LevelCount = 4;
        public const int SubjectCount = 14;
        public const int MaxDayCount = 7;
        public const int MaxHourCount = 12;
        public const string LoginPassword = "1234";

        public const int SubjectAr = 0;
        public const int SubjectHist = 7;
        public const int SubjectGeo = 8;
        public const int SubjectIsl = 9;
        public const int SubjectCiv = 10;

        public const string SocialTeacherLabel = "الاجتماعيات";

        public static readonly string[] LevelCodes = { "1AM", "2AM", "3AM", "4AM" };
        public static readonly string[] SubjectCodes =
        {
            "AR", "FR", "EN", "AMZ", "MATH", "PHY", "SNV", "HIST", "GEO", "ISL", "CIV", "INFO", "ART", "SPO"
        };
        public static readonly string[] LevelNames =
        {
            "السنة الأولى متوسط",
            "السنة الثانية متوسط",
            "السنة الثالثة متوسط",
            "السنة الرابعة متوسط"
        };
        public static readonly string[] SubjectNames =
        {
            "اللغة العربية",
            "اللغة الفرنسية",
            "اللغة الإنجليزية",
            "اللغة الأمازيغية",
            "الرياضيات",
            "الفيزياء",
            "علوم الطبيعة والحياة",
            "التاريخ",
            "الجغرافيا",
            "التربية الإسلامية",
            "التربية المدنية",
            "الإعلام الآلي",
            "التربية الفنية",
            "التربية البدنية"
        };

        public static bool IsSocialStudiesSubject(int subjectIndex)
        {
            return subjectIndex == SubjectHist
                || subjectIndex == SubjectGeo
                || subjectIndex == SubjectCiv;
        }

        /// <summary>
        /// Returns false for a teacher without a subject array, or for an index outside 0 to 13;
        /// otherwise a teacher needs their own flag, except in the ISL and HIST cases below.
        /// </summary>
        public static bool TeacherCanTeach(Teacher teacher, int subjectIndex)
        {
            if (teacher?.Subjects == null)
            {
                return false;
            }

            if (subjectIndex < 0 || subjectIndex >= SubjectCount)
            {
                return false;
            }

            if (subjectIndex == SubjectIsl)
            {
                // An AR flag also qualifies a teacher for ISL.
                return Flag(teacher, SubjectIsl) || Flag(teacher, SubjectAr);
            }

            if (subjectIndex == SubjectHist)
            {
                // Any of the HIST, GEO or CIV flags grants HIST, but GEO and CIV themselves still
                // need their own flag.
                return Flag(teacher, SubjectHist) || Flag(teacher, SubjectGeo) || Flag(teacher, SubjectCiv);
            }

            return Flag(teacher, subjectIndex);
        }

        private static bool Flag(Teacher teacher, int subjectIndex)
        {
            // The bounds check guards against a Subjects array shorter than the requested index.
            return subjectIndex >= 0 && subjectIndex < teacher.Subjects.Length && teacher.Subjects[subjectIndex];
        }

        public static bool SubjectShowsInTeacherCounts(int subjectIndex)
        {
            // Only HIST stands for social studies in teacher counts, so GEO and CIV are hidden;
            // ISL is not social studies and still shows.
            return subjectIndex == SubjectHist || !IsSocialStudiesSubject(subjectIndex);
        }

        public static string TeacherCountDisplayName(int subjectIndex)
        {
            // HIST is shown under the shared social studies label.
            return subjectIndex == SubjectHist ? SocialTeacherLabel : SubjectNames[subjectIndex];
        }

        public static string GroupCode(int levelIndex, int groupNum)
        {
            // The level is shown 1-based: level index 2 with group 5 gives 3م5.
            return (levelIndex + 1) + "م" + groupNum;
        }

        public static int SubjectIndexByCode(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return -1;
            }

            for (var i = 0; i < SubjectCount; i++)
            {
                // The match ignores case, so "math" finds 4; unknown or empty codes give -1.
                if (SubjectCodes[i].Equals(code, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
