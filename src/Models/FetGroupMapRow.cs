/*
 * One editable row that maps a Fet students name (year, group or half) to one of our level and
 * group pairs, with optional Fet half names that become halves A and B. The setters on LevelIndex,
 * GroupNum and Include also refresh MeaningPreview, while Question, KindLabel and HalvesCaption
 * are computed from the plain name fields. Which half names are non-blank decides the case: both
 * give a split group, one gives a single half, and none gives the whole group. IsMapped bounds
 * GroupNum by MaxGroupNum, matching the GroupOptions list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Zensalix.Models
{
    /// <summary>صف ربط اسم فيت بفوج البرنامج.</summary>
    public sealed class FetGroupMapRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Upper bound for GroupOptions (1 to 20) and for IsMapped.
        /// </summary>
        public const int MaxGroupNum = 20;

        public static readonly IReadOnlyList<string> LevelOptions = SchoolConstants.LevelNames;
        /// <summary>
        /// Group numbers are 1-based, running from 1 through MaxGroupNum.
        /// </summary>
        public static readonly IReadOnlyList<int> GroupOptions = Enumerable.Range(1, MaxGroupNum).ToList();

        private int _levelIndex;
        /// <summary>
        /// Starts at 1 because 0 is outside GroupOptions and fails IsMapped.
        /// </summary>
        private int _groupNum = 1;
        private bool _include = true;

        public string FetName { get; set; } = string.Empty;
        public string YearName { get; set; } = string.Empty;
        /// <summary>
        /// KindLabel compares this case-insensitively with "Year"; any other value is shown as a
        /// group kind.
        /// </summary>
        public string Kind { get; set; } = "Group";

        /// <summary>اسم القسم أ في فيت — فارغ إن لم يكن المسمى قسماً فرعياً.</summary>
        public string FetHalfAName { get; set; } = string.Empty;
        /// <summary>اسم القسم ب في فيت — فارغ إن لم يكن المسمى قسماً فرعياً.</summary>
        public string FetHalfBName { get; set; } = string.Empty;
        /// <summary>أسماء بديلة لنفس الفوج.</summary>
        public List<string> Aliases { get; set; } = new List<string>();
        /// <summary>هل يظهر هذا المسمى في جدول الأفواج لدينا بعد الاستيراد؟</summary>
        public bool UsedInTimetable { get; set; }

        /// <summary>هل الفوج مُقسّم فرعياً في فيت (فيه القسمان أ و ب معاً)؟</summary>
        public bool IsSplit => !string.IsNullOrWhiteSpace(FetHalfAName) && !string.IsNullOrWhiteSpace(FetHalfBName);

        /// <summary>هل في فيت قسم فرعي واحد على الأقل؟</summary>
        public bool HasAnyHalf => !string.IsNullOrWhiteSpace(FetHalfAName) || !string.IsNullOrWhiteSpace(FetHalfBName);

        /// <summary>
        /// Zero-based index into SchoolConstants.LevelNames, bounded by LevelCount.
        /// </summary>
        public int LevelIndex
        {
            get => _levelIndex;
            set
            {
                if (_levelIndex == value)
                {
                    return;
                }

                _levelIndex = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(MeaningPreview));
            }
        }

        public int GroupNum
        {
            get => _groupNum;
            set
            {
                if (_groupNum == value)
                {
                    return;
                }

                _groupNum = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(MeaningPreview));
            }
        }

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

        public string Question
        {
            get
            {
                // With both halves present, the question pairs the two Fet names as halves of one
                // group.
                if (IsSplit)
                {
                    return "تقصد بـ «" + FetHalfAName.Trim() + "» و «" + FetHalfBName.Trim()
                        + "» قسمَي نفس الفوج؟";
                }

                if (!string.IsNullOrWhiteSpace(FetHalfAName) || !string.IsNullOrWhiteSpace(FetHalfBName))
                {
                    // Exactly one half is set here, and the blank side decides the label: only
                    // FetHalfBName set gives half ب.
                    var half = string.IsNullOrWhiteSpace(FetHalfAName) ? FetHalfBName : FetHalfAName;
                    var which = string.IsNullOrWhiteSpace(FetHalfAName) ? "ب" : "أ";
                    return "تقصد بـ «" + half.Trim() + "» القسم " + which + " من الفوج «" + DisplayParent + "»؟";
                }

                var grp = DisplayParent;
                // The year is named only when it differs from the group name, ignoring case, so a
                // group named like its year is not repeated.
                if (!string.IsNullOrWhiteSpace(YearName)
                    && !string.Equals(YearName.Trim(), grp, StringComparison.OrdinalIgnoreCase))
                {
                    return "تقصد بـ «" + grp + "» ضمن «" + YearName.Trim() + "» الفوج كاملاً؟";
                }

                return "تقصد بـ «" + grp + "» الفوج كاملاً؟";
            }
        }

        /// <summary>نوع الوحدة في فيت للعرض.</summary>
        public string KindLabel
        {
            get
            {
                // The Year kind takes precedence over any half names.
                if (string.Equals(Kind, "Year", StringComparison.OrdinalIgnoreCase))
                {
                    return "سنة";
                }

                if (IsSplit)
                {
                    return "فوج بقسمين";
                }

                if (HasAnyHalf)
                {
                    return "قسم فرعي";
                }

                return "فوج";
            }
        }

        /// <summary>بيان للعرض: أسماء الأقسام الفرعية في فيت.</summary>
        public string HalvesCaption
        {
            get
            {
                if (IsSplit)
                {
                    return "القسمان في فيت: «" + FetHalfAName.Trim() + "» → أ"
                        + "    و    «" + FetHalfBName.Trim() + "» → ب";
                }

                if (!string.IsNullOrWhiteSpace(FetHalfAName))
                {
                    return "قسم فرعي في فيت: «" + FetHalfAName.Trim() + "» → أ";
                }

                if (!string.IsNullOrWhiteSpace(FetHalfBName))
                {
                    return "قسم فرعي في فيت: «" + FetHalfBName.Trim() + "» → ب";
                }

                return string.Empty;
            }
        }

        public string MeaningPreview
        {
            get
            {
                if (!Include)
                {
                    return "لن تُستورد هذه التسمية كفوج.";
                }

                // Checks only GroupNum ≥ 1, while IsMapped also requires GroupNum ≤ MaxGroupNum.
                if (LevelIndex < 0 || LevelIndex >= SchoolConstants.LevelCount || GroupNum < 1)
                {
                    return "اختر المستوى ورقم الفوج.";
                }

                // For example, LevelIndex 0 with GroupNum 3 gives code 1م3.
                var code = SchoolConstants.GroupCode(LevelIndex, GroupNum);
                var main = "نعم — " + SchoolConstants.LevelNames[LevelIndex] + "، الفوج " + GroupNum + "  (" + code + ")";

                if (IsSplit)
                {
                    // Half codes append the letters to the group code, matching HalvesCaption's A
                    // and B mapping; 1م3 becomes 1م3أ and 1م3ب.
                    return main + " — القسم أ: " + code + "أ  ·  القسم ب: " + code + "ب";
                }

                if (!string.IsNullOrWhiteSpace(FetHalfAName))
                {
                    return main + " — القسم أ: " + code + "أ";
                }

                if (!string.IsNullOrWhiteSpace(FetHalfBName))
                {
                    return main + " — القسم ب: " + code + "ب";
                }

                return main + " — الفوج كاملاً (بدون تقسيم).";
            }
        }

        public bool IsMapped
        {
            get
            {
                // An excluded row, or an out-of-range level or group number, reports unmapped.
                return Include && LevelIndex >= 0 && LevelIndex < SchoolConstants.LevelCount && GroupNum >= 1 && GroupNum <= MaxGroupNum;
            }
        }

        private string DisplayParent
        {
            get
            {
                // Falls back to a dash so questions never show an empty name.
                if (!string.IsNullOrWhiteSpace(FetName))
                {
                    return FetName.Trim();
                }

                return "—";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
