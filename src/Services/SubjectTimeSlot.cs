/*
 * Plain data holder pairing a subject index with day and hour names.
 */
namespace Zensalix.Services
{
    public class SubjectTimeSlot
    {
        public int SubjectIndex { get; set; }
        public string DayName { get; set; }
        public string HourName { get; set; }
    }
}
