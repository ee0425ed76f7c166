/*
 * One lesson slot in a timetable of a given kind, holding display texts for subject, teacher, room
 * and students alongside numeric ids and the subject component.
 */
namespace Zensalix.Models
{
    public sealed class TimetableCell
    {
        public TimetableKind Kind { get; set; }

        /// <summary>اسم العنصر الذي يخصه الجدول.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>يوم الدرس.</summary>
        public string DayName { get; set; } = string.Empty;

        /// <summary>ساعة الدرس.</summary>
        public string HourName { get; set; } = string.Empty;

        public string Subject { get; set; } = string.Empty;
        public string Teacher { get; set; } = string.Empty;
        public string Room { get; set; } = string.Empty;
        public string Students { get; set; } = string.Empty;
        /// <summary>
        /// Like the other texts, this defaults to empty, so none of them is null on a new cell.
        /// </summary>
        public string ActivityId { get; set; } = string.Empty;
        public int TeacherId { get; set; }
        public SubjectComponent SubjectComponent { get; set; }

        /// <summary>فهرس المادة (0–13)، أو -1.</summary>
        public int SubjectId { get; set; } = -1;
        /// <summary>
        /// These ids start at 0 on a new cell, unlike SubjectId, which uses -1 for none.
        /// </summary>
        public int RoomId { get; set; }
        public int EntityTeacherId { get; set; }
        public int EntityRoomId { get; set; }
    }
}
