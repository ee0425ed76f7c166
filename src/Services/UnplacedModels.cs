using System;
using System.Collections.Generic;

namespace Zensalix.Services
{
    /// <summary>حصة من ORDRE يتعذّر إدخالها في الجدول الحالي.</summary>
    public sealed class UnplacedActivity
    {
        public int Id { get; set; }
        public string Teacher { get; set; }
        public string Subject { get; set; }
        /// <summary>
        /// Student-set names exactly as listed for the activity. The parser takes the parent group
        /// from the first entry only.
        /// </summary>
        public List<string> Students { get; set; }
        public string ParentGroup { get; set; }
        /// <summary>ما يظهر في العمود “الفوج”: الفوج الرئيسيّ 12م5 أو فوج مخابر 12م5أ.</summary>
        public string DisplayGroup { get; set; }
        /// <summary>درس لنصف فوج (فوج مخابر).</summary>
        public bool IsSubgroupOnly { get; set; }
        /// <summary>
        /// Number of consecutive hour slots. The parser stores at least 1, and every consumer also
        /// reads it through Math.Max(1, Duration).
        /// </summary>
        public int Duration { get; set; }

        /// <summary>How the lesson is named to the user: subject, group and teacher.</summary>
        public string Label => Subject + " — " + DisplayGroup + (IsSubgroupOnly ? " (فرعي)" : "") + " — " + Teacher
                               + (Duration > 1 ? " (" + Duration + " حصة)" : "");

        public override string ToString() => $"id={Id} {Subject} — {DisplayGroup}";
    }

    /// <summary>صفّ مجمّع حسب الفوج والمادة — يُعرض في القائمة اليمنى: الفوج / المادة / الأستاذ / عدد الحصص.</summary>
    public sealed class UnplacedLessonRow
    {
        public string Group { get; set; }
        public string Subject { get; set; }
        public string Teacher { get; set; }
        /// <summary>
        /// Part of the row grouping key, so half-group and whole-group lessons of one subject show
        /// up as separate rows.
        /// </summary>
        public bool IsSubgroupOnly { get; set; }
        /// <summary>عدد الحصص (ساعات) — الرقم الظاهر في العمود “الحقائب”.</summary>
        public int Count { get; set; }
        /// <summary>ساعات دراسية = عدد الفترات الزمنية.</summary>
        public int Hours { get; set; }

        /// <summary>One-line text of the row: subject, group, teacher and the number of hours.</summary>
        public string Summary => Subject + " · " + Group + (IsSubgroupOnly ? " (فرعي)" : "") + " · " + Teacher + " · " + Count + " حصة";
    }

    /// <summary>رسالة تظهر في أعلى قائمة “حقائب الأفواج الناقصة”.</summary>
    public sealed class UnplacedNotice
    {
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string HintTag { get; set; } = string.Empty;
    }

    /// <summary>تشخيص ملفّ النتائج: عدد نشاطات الملف مقابل المدرج في ZENSALIX.</summary>
    public sealed class UnplacedReport
    {
        /// <summary>
        /// Falls back to the live total when the file yields no activities.
        /// </summary>
        public int TotalActivities { get; set; }
        public int PlacedActivities { get; set; }

        /// <summary>عدد النشاطات الناقصة.</summary>
        public int MissingActivities { get; set; }

        /// <summary>ساعات ناقصة = مجموع مدد النواقص (2 لدرس مزدوج) — الرقم الظاهر في عنوان القائمة.</summary>
        public int MissingHours { get; set; }

        /// <summary>مفتاح توافق — = MissingActivities.</summary>
        public int MissingCount { get; set; }

        /// <summary>
        /// Sorted by parent group, then subject, using the current culture.
        /// </summary>
        public List<UnplacedActivity> Activities { get; set; } = new List<UnplacedActivity>();
        /// <summary>صفوف مجمّعة للعرض في القائمة اليمنى حسب الفوج والمادة.</summary>
        public List<UnplacedLessonRow> Rows { get; set; } = new List<UnplacedLessonRow>();

        /// <summary>مجموع الحصص الأسبوعية لكل فوج حسب رمزه.</summary>
        public Dictionary<string, int> TotalHoursByGroup { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>بطاقة اكتمال (تظهر فقط من زرّ «حقائب الأفواج الناقصة»).</summary>
    public sealed class GroupCompletionInfo
    {
        /// <summary>
        /// Always the parent code, even when a half-group code was passed in.
        /// </summary>
        public string GroupCode { get; set; }
        public int TotalHours { get; set; }
        public int PlacedHours { get; set; }
        /// <summary>
        /// Taken from the listed missing lessons when there are any. Otherwise it is the curriculum
        /// total minus the placed slots, never below zero.
        /// </summary>
        public int MissingHours { get; set; }
        public List<UnplacedActivity> Missing { get; set; } = new List<UnplacedActivity>();
    }
}
