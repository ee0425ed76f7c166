/*
 * One editable row that maps a Fet day name to one of our timetable days and to morning or
 * evening, for binding in the import UI. DayOptions is static, so every row shares one day list,
 * and it must be filled before IsMapped, MeaningPreview or ResolvedDayName give a result. Each
 * setter raises change notices for itself and for the computed properties that read it, so bound
 * previews refresh. IsMorning and IsEveningChoice expose PeriodIndex as a pair of radio-button
 * style booleans.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zensalix.Models
{
    /// <summary>صف ربط يوم في فيت بيوم حصة وفترته.</summary>
    public sealed class FetDayMapRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Indexed by PeriodIndex: 0 is morning and 1 is evening.
        /// </summary>
        public static readonly IReadOnlyList<string> PeriodOptions = new[] { "صباح", "مساء" };

        /// <summary>
        /// Shared by all rows; assigning it raises no change notice, so an existing row's preview
        /// refreshes only on that row's next property change.
        /// </summary>
        public static IReadOnlyList<string> DayOptions { get; set; } = new List<string>();

        public string FetName { get; set; } = string.Empty;
        /// <summary>هل يظهر هذا اليوم في جدول الأيام لدينا بعد الاستيراد؟</summary>
        public bool UsedInTimetable { get; set; }

        /// <summary>
        /// -1 means no day is chosen yet, which keeps IsMapped false.
        /// </summary>
        private int _dayIndex = -1;
        public int DayIndex
        {
            get => _dayIndex;
            set
            {
                if (_dayIndex == value)
                {
                    return;
                }

                _dayIndex = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(MeaningPreview));
            }
        }

        private int _periodIndex;
        public int PeriodIndex
        {
            get => _periodIndex;
            set
            {
                if (_periodIndex == value)
                {
                    return;
                }

                _periodIndex = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsMorning));
                OnPropertyChanged(nameof(IsEveningChoice));
                OnPropertyChanged(nameof(MeaningPreview));
            }
        }

        /// <summary>فترة اليوم من واجهة فيت (0=صباح، 1=مساء).</summary>
        public bool IsEvening => PeriodIndex == 1;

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

        public bool IsMorning
        {
            get => PeriodIndex == 0;
            // Setting false does nothing, so unchecking one button leaves the period to be set by
            // the other button being checked.
            set
            {
                if (value)
                {
                    PeriodIndex = 0;
                }
            }
        }

        public bool IsEveningChoice
        {
            get => PeriodIndex == 1;
            set
            {
                if (value)
                {
                    PeriodIndex = 1;
                }
            }
        }

        public string Question => "تقصد بـ «" + (string.IsNullOrWhiteSpace(FetName) ? "—" : FetName.Trim()) + "» أي يوم؟";

        public string MeaningPreview
        {
            get
            {
                if (!Include)
                {
                    return "لن تُستورد حصص هذا اليوم.";
                }

                if (!IsMapped)
                {
                    return "اختر يوم حصة وهل هو صباح أم مساء.";
                }

                var day = DayOptions != null && DayIndex >= 0 && DayIndex < DayOptions.Count ? DayOptions[DayIndex] : "—";
                return "نعم — " + day + " · " + (IsEvening ? "الفترة المسائية" : "الفترة الصباحية");
            }
        }

        public bool IsMapped
        {
            // Include is part of the test, so an excluded row is never mapped, even with a valid
            // day.
            get { return Include && DayOptions != null && DayIndex >= 0 && DayIndex < DayOptions.Count; }
        }

        /// <summary>اسم يوم الحصة كما في جدول الأيام لدينا.</summary>
        public string ResolvedDayName
        {
            get
            {
                // Unmapped rows, including excluded ones, yield an empty name instead of indexing
                // out of range.
                if (!IsMapped)
                {
                    return string.Empty;
                }

                return DayOptions[DayIndex];
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
