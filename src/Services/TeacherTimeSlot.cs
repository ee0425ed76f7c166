/*
 * Plain data holder pairing a teacher id with day and hour names.
 */
namespace Zensalix.Services
{
    public class TeacherTimeSlot
    {
        public int TeacherId { get; set; }
        public string DayName { get; set; }
        public string HourName { get; set; }
    }
}
