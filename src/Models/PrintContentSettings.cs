/*
 * Flags choosing which extra details appear in printed teacher and group timetables, plus the
 * table layout.
 */
namespace Zensalix.Models
{
    public class PrintContentSettings
    {
        public bool TeacherShowSubject { get; set; } = false;
        public bool TeacherShowRoom { get; set; } = true;
        public bool GroupShowTeacher { get; set; } = true;
        public bool GroupShowRoom { get; set; } = true;

        /// <summary>تخطيط الجدول في الصفحة المطبوعة.</summary>
        public PrintTableLayout TableLayout { get; set; }
    }
}
