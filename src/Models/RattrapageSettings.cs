namespace Zensalix.Models
{
    /// <summary>إعدادات خاصة بجدول الاستدراك (جدول إضافي فقط).</summary>
    public sealed class RattrapageSettings
    {
        public RattrapageScheduleMode ScheduleMode { get; set; }

        /// <summary>
        /// عند التفعيل: جلسات الاستدراك في ساعات متتالية من نفس الفترة في اليوم المختار.
        /// </summary>
        public bool GroupSameHour { get; set; } = false;

        /// <summary>
        /// Each access returns a new instance, so callers can change it without affecting others.
        /// </summary>
        public static RattrapageSettings Default => new RattrapageSettings();
    }
}
