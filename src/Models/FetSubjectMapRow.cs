/*
 * One editable row that maps a Fet subject name to one of our subjects and to one of four
 * components. Setters notify for themselves and for MeaningPreview, which asks SubjectCatalog for
 * the component's display name once the subject index is in range. Suggestions holds candidate
 * names for the UI to offer.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Zensalix.Services;

namespace Zensalix.Models
{
    /// <summary>صف ربط اسم فيت بمادة البرنامج.</summary>
    public sealed class FetSubjectMapRow : INotifyPropertyChanged
    {
        public static readonly IReadOnlyList<string> SubjectOptions = SchoolConstants.SubjectNames;
        /// <summary>
        /// The order must follow SubjectComponent's values, because ComponentKind casts the
        /// selected index straight to that enum.
        /// </summary>
        public static readonly IReadOnlyList<string> ComponentOptions = new[]
        {
            "درس",
            "أعمال موجهة",
            "أعمال تطبيقية",
            "استدراك"
        };

        /// <summary>
        /// -1 means no subject is chosen, so IsMapped stays false.
        /// </summary>
        private int _subjectIndex = -1;
        /// <summary>
        /// Defaults to 0, the first component option.
        /// </summary>
        private int _componentIndex;
        private bool _include = true;

        public string FetName { get; set; } = string.Empty;
        public bool UsedInTimetable { get; set; }
        /// <summary>أقرب تسميات برنامجنا.</summary>
        public List<string> Suggestions { get; set; } = new List<string>();
        /// <summary>
        /// True only for a non-null, non-empty list, so assigning null is tolerated.
        /// </summary>
        public bool HasSuggestions => Suggestions != null && Suggestions.Count > 0;

        public int SubjectIndex
        {
            get => _subjectIndex;
            set
            {
                if (_subjectIndex == value)
                {
                    return;
                }

                _subjectIndex = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(MeaningPreview));
            }
        }

        public int ComponentIndex
        {
            get => _componentIndex;
            set
            {
                if (_componentIndex == value)
                {
                    return;
                }

                _componentIndex = value;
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

        public string Question => "تقصد بـ «" + (string.IsNullOrWhiteSpace(FetName) ? "—" : FetName.Trim()) + "» هذه المادة؟";

        public string MeaningPreview
        {
            get
            {
                if (!Include)
                {
                    return "لن تُستورد هذه التسمية كمادة.";
                }

                if (SubjectIndex < 0 || SubjectIndex >= SchoolConstants.SubjectCount)
                {
                    return "اختر اسم المادة في حصة.";
                }

                // The display name comes from SubjectCatalog, keyed by subject index and
                // component.
                var comp = SubjectCatalog.ComponentName(SubjectIndex, ComponentKind);
                return "نعم — " + comp;
            }
        }

        /// <summary>
        /// Indices outside 0 to 3 fall back to Course instead of producing an undefined enum value.
        /// </summary>
        public SubjectComponent ComponentKind =>
            _componentIndex < 0 || _componentIndex > 3
                ? SubjectComponent.Course
                : (SubjectComponent)_componentIndex;

        /// <summary>
        /// Checks only the subject, since ComponentKind always yields a usable component.
        /// </summary>
        public bool IsMapped => Include && SubjectIndex >= 0 && SubjectIndex < SchoolConstants.SubjectCount;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
