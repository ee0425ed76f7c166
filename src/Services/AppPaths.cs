using System;
using System.IO;

namespace Zensalix.Services
{
    /// <summary>
    /// Where the program keeps its files: the SQLite database and the old INI files in the program
    /// folder, and the engine's work files (current.fet, output, print) under work\.
    /// </summary>
    public static class AppPaths
    {
        public static string AppDirectory => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>مجلد zensalix داخل مجلد البرنامج.</summary>
        public static string DataDirectory => Path.Combine(AppDirectory, "zensalix");

        public static string Database => Path.Combine(DataDirectory, "zensalix.db");

        /// <summary>قاعدة Access القديمة التي تُنسخ إلى SQLite عند أول تشغيل.</summary>
        public static string LegacyAccessDatabase => Path.Combine(DataDirectory, "zensalix.accdb");

        public static string SchoolIni => Path.Combine(AppDirectory, "school.ini");
        public static string InstitutionIni => Path.Combine(AppDirectory, "institution.ini");
        public static string TimetableIni => Path.Combine(AppDirectory, "timetable.ini");
        public static string MailIni => Path.Combine(AppDirectory, "mail.ini");

        public static string WorkDirectory => Path.Combine(AppDirectory, "work");

        /// <summary>ملف فيت الذي يُصدَّر قبل كل توليد.</summary>
        public static string CurrentFet => Path.Combine(WorkDirectory, "current.fet");

        /// <summary>مجلد مخرجات المحرّك (--outputdir).</summary>
        public static string WorkOutput => Path.Combine(WorkDirectory, "output");

        /// <summary>The engine writes each result under timetables\&lt;input name&gt; of its output folder.</summary>
        public static string WorkTimetables => Path.Combine(WorkOutput, "timetables");

        public static string WorkPrint => Path.Combine(WorkDirectory, "print");

        /// <summary>مجلد نتائج برنامج فيت نفسه (fet-results في المستندات).</summary>
        public static string ExternalFetResultsRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "fet-results");

        public static string ExternalFetResultsTimetables => Path.Combine(ExternalFetResultsRoot, "timetables");

        public static void EnsureWorkDirectories()
        {
            Directory.CreateDirectory(WorkDirectory);
            Directory.CreateDirectory(WorkOutput);
            Directory.CreateDirectory(WorkTimetables);
            Directory.CreateDirectory(WorkPrint);
        }
    }
}
