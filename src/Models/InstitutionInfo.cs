/*
 * Holds the school's entered name, wilaya, commune and phone, and builds a display summary only
 * when all four are filled.
 */
namespace Zensalix.Models
{
    /// <summary>بيانات المؤسسة التربوية المدخلة.</summary>
    public class InstitutionInfo
    {
        /// <summary>اسم المؤسسة.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>الولاية في الجزائر.</summary>
        public string Wilaya { get; set; } = string.Empty;

        /// <summary>البلدية.</summary>
        public string Commune { get; set; } = string.Empty;

        /// <summary>رقم الهاتف.</summary>
        public string Phone { get; set; } = string.Empty;

        /// <summary>التحقق من اكتمال البيانات الأساسية.</summary>
        public bool IsComplete()
        {
            // Whitespace-only values count as missing, so any blank field makes the record
            // incomplete.
            return !string.IsNullOrWhiteSpace(Name) &&
                   !string.IsNullOrWhiteSpace(Wilaya) &&
                   !string.IsNullOrWhiteSpace(Commune) &&
                   !string.IsNullOrWhiteSpace(Phone);
        }

        /// <summary>نص موجز للعرض.</summary>
        public string Summary()
        {
            // An incomplete record shows a fixed notice instead of a partial list.
            if (!IsComplete())
            {
                return "لم يتم إدخال معلومات المؤسسة بعد.";
            }

            // Each field goes on its own line, separated by newline characters.
            return "اسم المؤسسة: " + Name + "\n" +
                   "الولاية: " + Wilaya + "\n" +
                   "البلدية: " + Commune + "\n" +
                   "رقم الهاتف: " + Phone;
        }
    }
}
