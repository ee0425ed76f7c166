namespace Zensalix.Models
{
    public class ScheduleDay
    {
        public bool Active { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class ScheduleHour
    {
        public bool Active { get; set; }
        public string Name { get; set; } = string.Empty;
        public string EndName { get; set; } = string.Empty;
        public string Period { get; set; } = string.Empty;
    }

    public class ScheduleConfig
    {
        public int DayCount { get; set; }
        public int HourCount { get; set; }

        /// <summary>
        /// عدد حصص كل فترة (افتراضياً 4).
        /// </summary>
        public int MorningCount { get; set; } = 4;
        public int EveningCount { get; set; } = 4;

        /// <summary>مدة الحصة بالدقائق.</summary>
        public int SlotMinutes { get; set; } = 60;

        /// <summary>وقت بداية الفترة الصباحية (HH:mm).</summary>
        public string MorningStart { get; set; } = "08:00";

        /// <summary>وقت بداية الفترة المسائية (HH:mm).</summary>
        public string EveningStart { get; set; } = "14:00";

        /// <summary>ساعة الراحة اليومية بين الفترتين.</summary>
        public bool IncludeLunchBreak { get; set; } = true;

        /// <summary>
        /// Sized to SchoolConstants.MaxDayCount. Elements start as null until filled.
        /// </summary>
        public ScheduleDay[] Days { get; set; } = new ScheduleDay[7];
        /// <summary>
        /// Sized to SchoolConstants.MaxHourCount. Elements start as null until filled.
        /// </summary>
        public ScheduleHour[] Hours { get; set; } = new ScheduleHour[12];
    }
}
