/*
 * Holds the optional timetable constraints as plain switches with numeric limits, plus per-subject
 * lists of preferred and rejected hour labels. The hour dictionaries are keyed by subject index.
 * The Set methods keep each dictionary in step with its matching bool array: a non-empty list sets
 * the subject's flag, and an empty list removes the entry and clears the flag. The Get methods
 * return filtered new lists, so callers never hold the stored list itself.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zensalix.Models
{
    /// <summary>
    /// Optional timetable constraints — multi-select subjects, hour windows, room preferences, rejections.
    /// </summary>
    public class ExtraConstraints
    {
        /// <summary>
        /// None of these switches has an initializer, so each starts false on a new instance.
        /// </summary>
        public bool StudentsEarlyStart { get; set; }
        public bool TeacherMinHoursDaily { get; set; }
        public bool TeacherMaxHoursDaily { get; set; }
        public bool TeacherMaxGapsWeek { get; set; }
        public bool TeacherMaxHoursContinuously { get; set; }
        public bool TeacherMinMorningHours { get; set; }
        public bool TeacherMaxMorningHours { get; set; }
        public bool TeacherMinEveningHours { get; set; }
        public bool TeacherMaxEveningHours { get; set; }
        public bool TeacherClusterHoursInOnePeriod { get; set; }
        public bool StudentsFullMorning { get; set; }
        public bool StudentsEarlyEveningStart { get; set; }
        public bool StudentsFullEvening { get; set; }
        public bool StudentsMobileSameRoomPerPeriod { get; set; }

        /// <summary>
        /// These limits carry defaults even while their switches are off. Nothing in this class
        /// checks them against each other, so a minimum above its maximum is accepted here.
        /// </summary>
        public int TeacherMinHoursValue { get; set; } = 2;
        public int TeacherMaxHoursValue { get; set; } = 6;
        public int TeacherMaxGapsValue { get; set; } = 1;
        public int TeacherMaxHoursContinuouslyValue { get; set; } = 3;
        public int TeacherMinMorningHoursValue { get; set; } = 2;
        public int TeacherMaxMorningHoursValue { get; set; } = 4;
        public int TeacherMinEveningHoursValue { get; set; } = 2;
        public int TeacherMaxEveningHoursValue { get; set; } = 3;
        public int StudentsMinMorningHoursValue { get; set; } = 3;
        public int StudentsMinEveningHoursValue { get; set; } = 2;

        // ── Subject preferences (multi-select) ──
        public bool SubjectPreferredStarts { get; set; }           // نشط "بدء مفضل"
        public bool SubjectRejectedStarts { get; set; }            // نشط "مواد مرفوضة"
        /// <summary>
        /// Both arrays are sized by SchoolConstants.SubjectCount and indexed by subject index, the
        /// same key the hour dictionaries below use.
        /// </summary>
        public bool[] PreferredSubjects { get; set; } = new bool[SchoolConstants.SubjectCount];   // 14 subjects (0-13)
        public bool[] RejectedSubjects { get; set; } = new bool[SchoolConstants.SubjectCount];    // 14 subjects (0-13)

        /// <summary>
        /// Writing through SetPreferredHours or SetRejectedHours keeps these dictionaries and the
        /// flag arrays in agreement. Assigning a dictionary directly bypasses that bookkeeping.
        /// </summary>
        public Dictionary<int, List<string>> PreferredHoursBySubject { get; set; } = new Dictionary<int, List<string>>();
        public Dictionary<int, List<string>> RejectedHoursBySubject { get; set; } = new Dictionary<int, List<string>>();

        /// <summary>
        /// A null dictionary, an absent key or a null stored list all give an empty list. Otherwise
        /// blank labels are dropped and duplicates removed. Labels are not trimmed here, unlike in
        /// the setter, so " x" and "x" stored by direct assignment stay distinct.
        /// </summary>
        public List<string> GetPreferredHours(int subjectIndex)
        {
            if (PreferredHoursBySubject != null && PreferredHoursBySubject.TryGetValue(subjectIndex, out var hours) && hours != null)
                return hours.Where(h => !string.IsNullOrWhiteSpace(h)).Distinct().ToList();
            return new List<string>();
        }

        /// <summary>
        /// Input is normalised before storing: null becomes empty, blank labels are dropped, and
        /// the rest are trimmed and deduplicated. For example, {" 8 ", "8", ""} is stored as {"8"}.
        /// </summary>
        public void SetPreferredHours(int subjectIndex, IEnumerable<string> hours)
        {
            if (PreferredHoursBySubject == null) PreferredHoursBySubject = new Dictionary<int, List<string>>();
            var list = (hours ?? Enumerable.Empty<string>())
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .Select(h => h.Trim())
                .Distinct()
                .ToList();
            // An empty result clears the subject. Its key is removed and, when the index fits the
            // array, its flag is set to false.
            if (list.Count == 0)
            {
                PreferredHoursBySubject.Remove(subjectIndex);
                if (PreferredSubjects != null && subjectIndex >= 0 && subjectIndex < PreferredSubjects.Length)
                    PreferredSubjects[subjectIndex] = false;
                return;
            }

            PreferredHoursBySubject[subjectIndex] = list;
            // A null or wrongly sized array is replaced by a fresh all-false one, so in that case
            // flags for every other subject are reset too.
            if (PreferredSubjects == null || PreferredSubjects.Length != SchoolConstants.SubjectCount)
                PreferredSubjects = new bool[SchoolConstants.SubjectCount];
            PreferredSubjects[subjectIndex] = true;
        }

        /// <summary>
        /// Same filtering as GetPreferredHours, applied to the rejected-hours dictionary.
        /// </summary>
        public List<string> GetRejectedHours(int subjectIndex)
        {
            if (RejectedHoursBySubject != null && RejectedHoursBySubject.TryGetValue(subjectIndex, out var hours) && hours != null)
                return hours.Where(h => !string.IsNullOrWhiteSpace(h)).Distinct().ToList();
            return new List<string>();
        }

        /// <summary>
        /// Same normalisation and flag bookkeeping as SetPreferredHours, applied to
        /// RejectedHoursBySubject and RejectedSubjects.
        /// </summary>
        public void SetRejectedHours(int subjectIndex, IEnumerable<string> hours)
        {
            if (RejectedHoursBySubject == null) RejectedHoursBySubject = new Dictionary<int, List<string>>();
            var list = (hours ?? Enumerable.Empty<string>())
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .Select(h => h.Trim())
                .Distinct()
                .ToList();
            if (list.Count == 0)
            {
                RejectedHoursBySubject.Remove(subjectIndex);
                if (RejectedSubjects != null && subjectIndex >= 0 && subjectIndex < RejectedSubjects.Length)
                    RejectedSubjects[subjectIndex] = false;
                return;
            }

            RejectedHoursBySubject[subjectIndex] = list;
            if (RejectedSubjects == null || RejectedSubjects.Length != SchoolConstants.SubjectCount)
                RejectedSubjects = new bool[SchoolConstants.SubjectCount];
            RejectedSubjects[subjectIndex] = true;
        }

        // ── Subject-specific room preferences ──
        public bool SubjectPreferredRooms { get; set; } = true;  // default checked
        /// <summary>
        /// Each subject family gets a list of room-type codes, so several types can be allowed.
        /// Unlike most switches in this class, SubjectPreferredRooms starts true.
        /// </summary>
        public List<int> SpoPreferredRoomTypes { get; set; } = new List<int> { 4 };
        public List<int> PhyTpPreferredRoomTypes { get; set; } = new List<int> { 2 };
        public List<int> SnvTpPreferredRoomTypes { get; set; } = new List<int> { 2 };
        public List<int> InfoPreferredRoomTypes { get; set; } = new List<int> { 1 };
        public List<int> ArtPreferredRoomTypes { get; set; } = new List<int> { 3 };

        // ── New constraints ──
        public bool FrEnNotSamePeriod { get; set; }            // انجليزي/فرنسي ليس في نفس التوقيت
        /// <summary>
        /// Both of these rules default to true, while FrEnNotSamePeriod and the earlier switches
        /// default to false.
        /// </summary>
        public bool NoRepeatSocialStudiesSameDay { get; set; } = true;  // do not repeat studies social same day (default ON)
        public bool RequireNoRepeatSubjectSameDay { get; set; } = true; // الا تكون المادة نفسها في نفس اليوم (default ON)
    }
}
