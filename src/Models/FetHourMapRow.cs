/*
 * One editable row that maps a Fet hour name to a morning hour, an evening hour or both, for the
 * import UI. Both indices point into the shared static AllHourOptions list, while the combo boxes
 * use indices shifted by one so that slot 0 stands for the EmptyChoice entry. Setting either index
 * raises notices for the index, its combo index and MeaningPreview. A row counts as mapped when
 * either side resolves to a name, and as fully mapped when both do.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Zensalix.Models
{
    /// <summary>صف: حصة في فيت ← ساعة صباحية، ساعة مساء تساويها (أو ليس لها توأم).</summary>
    public sealed class FetHourMapRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Marker for the empty combo slot; NameAt treats a list entry equal to it as no name.
        /// </summary>
        public const string EmptyChoice = "— فارغ —";

        /// <summary>
        /// These static lists are shared by every row and must be set before names resolve;
        /// assigning them sends no change notice.
        /// </summary>
        public static IReadOnlyList<string> MorningOptions { get; set; } = new List<string>();
        public static IReadOnlyList<string> EveningOptions { get; set; } = new List<string>();
        public static IReadOnlyList<string> AllHourOptions { get; set; } = new List<string>();
        public static IReadOnlyList<string> HourComboOptions { get; set; } = new List<string> { EmptyChoice };

        public string FetName { get; set; } = string.Empty;
        public bool UsedInTimetable { get; set; }

        private int _morningIndex = -1;
        /// <summary>-1 = لا يوجد في الجدول الصباحي.</summary>
        public int MorningIndex
        {
            get => _morningIndex;
            set
            {
                if (_morningIndex == value)
                {
                    return;
                }

                _morningIndex = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(MorningComboIndex));
                OnPropertyChanged(nameof(MeaningPreview));
            }
        }

        private int _eveningIndex = -1;
        /// <summary>-1 = لا يوجد في الجدول المسائي.</summary>
        public int EveningIndex
        {
            get => _eveningIndex;
            set
            {
                if (_eveningIndex == value)
                {
                    return;
                }

                _eveningIndex = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(EveningComboIndex));
                OnPropertyChanged(nameof(MeaningPreview));
            }
        }

        /// <summary>فهرس ComboBox الصباح: 0 فارغ، ثم MorningIndex + 1.</summary>
        public int MorningComboIndex
        {
            get => MorningIndex + 1;
            // For example, combo index 0 gives MorningIndex -1 (empty) and 3 gives 2; negative
            // combo values also map to -1.
            set => MorningIndex = value <= 0 ? -1 : value - 1;
        }

        public int EveningComboIndex
        {
            get => EveningIndex + 1;
            set => EveningIndex = value <= 0 ? -1 : value - 1;
        }

        private bool _include = true;
        public bool Include
        {
            get => _include;
            set
            {
                if (_include == value)
                {
                    return;
                }

                _include = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(MeaningPreview));
            }
        }

        public string Question => "تقصد بـ «" + (string.IsNullOrWhiteSpace(FetName) ? "—" : FetName.Trim()) + "» أي حصة؟";

        public string MeaningPreview
        {
            get
            {
                if (!Include)
                {
                    return "لن تُستورد هذه الساعة.";
                }

                if (!IsMapped)
                {
                    return "اختر وقت الصباح أو وقت المساء. يمكن ترك أحدهما «— فارغ —».";
                }

                var m = MorningName;
                var e = EveningName;
                // IsMapped guarantees at least one name, so the final branch always has an evening
                // name.
                if (!string.IsNullOrEmpty(m) && !string.IsNullOrEmpty(e))
                {
                    return "نعم — صباحاً " + m + "  ·  مساءً " + e;
                }

                if (!string.IsNullOrEmpty(m))
                {
                    return "نعم — صباحاً " + m + "  ·  المساء فارغ";
                }

                return "نعم — مساءً " + e + "  ·  الصباح فارغ";
            }
        }

        /// <summary>
        /// Both sides read AllHourOptions, not MorningOptions or EveningOptions, so both indices
        /// must be positions in that combined list.
        /// </summary>
        public string MorningName => NameAt(AllHourOptions, MorningIndex);

        public string EveningName => NameAt(AllHourOptions, EveningIndex);

        /// <summary>
        /// Include is required, so excluding a row unmaps it without clearing its indices.
        /// </summary>
        public bool IsMapped => Include && (!string.IsNullOrEmpty(MorningName) || !string.IsNullOrEmpty(EveningName));

        public bool IsFullyMapped => Include && !string.IsNullOrEmpty(MorningName) && !string.IsNullOrEmpty(EveningName);

        private static string NameAt(IReadOnlyList<string> list, int index)
        {
            // A null list or an out-of-range index, including -1, yields an empty name.
            if (list == null || index < 0 || index >= list.Count)
            {
                return string.Empty;
            }

            var n = list[index];
            return string.Equals(n, EmptyChoice, System.StringComparison.Ordinal) ? string.Empty : n;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
