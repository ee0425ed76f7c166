/*
 * Plain data holder tying day and hour names to a level index.
 */
namespace Zensalix.Services
{
    public class TimeSlot
    {
        public string DayName { get; set; }
        public string HourName { get; set; }
        public int LevelIndex { get; set; }
    }
}
