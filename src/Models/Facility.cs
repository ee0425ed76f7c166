/*
 * Defines five room types by index, with parallel arrays of their codes, names and default
 * prefixes. It also fixes the Tefwij and grouping mode values and two validation messages, and
 * declares plain data holders for rooms, group-to-room links, Tefwij settings and combo choices.
 */
namespace Zensalix.Models
{
    public static class FacilityConstants
    {
        /// <summary>
        /// This is the length of each room-type array; the RoomType indices 0 to 4 are positions in
        /// those arrays, so RoomTypeLab (2) reads the L code and its matching name.
        /// </summary>
        public const int RoomTypeCount = 5;
        public const int RoomTypeTeaching = 0;
        public const int RoomTypeInfo = 1;
        public const int RoomTypeLab = 2;
        public const int RoomTypeAtelier = 3;
        public const int RoomTypeSport = 4;

        public const int TefwijGroupes = 0;
        public const int TefwijSousGroupes = 1;

        public const int GroupingFrInfoEnInfo = 0;
        public const int GroupingInfoLibLibInfo = 1;

        public const int GroupingInfoArt = 2;

        public const string InfoSingleHourTefwijMsg =
            "لا يمكن تفعيل التفويج الفرعي للإعلام الآلي إلا إذا كان هناك مستوى واحد على الأقل بساعتين في المقرر";

        public const string InfoArtTefwijHoursMsg =
            "لا يمكن تفويج الإعلام الآلي مع التربية الفنية إلا إذا كان للمستوى المعني ساعتان في المقرر لكلتا المادتين (وليس ساعة واحدة)";

        /// <summary>
        /// These equal the INFO and ART positions in SchoolConstants.SubjectCodes, so either
        /// constant set can index the subject arrays.
        /// </summary>
        public const int SubjectInfo = 11;
        public const int SubjectArt = 12;

        public static readonly string[] RoomTypeCodes = { "S", "INF", "L", "ATL", "SP" };
        public static readonly string[] RoomTypeNames =
        {
            "قاعة تدريس",
            "قاعة إعلام آلي",
            "مخبر",
            "ورشة",
            "ملعب رياضة"
        };

        /// <summary>
        /// Holds the same entries as RoomTypeCodes and is read by type index like the other arrays.
        /// </summary>
        public static readonly string[] RoomTypeDefaultPrefix =
        {
            "S", "INF", "L", "ATL", "SP"
        };
    }

    public class RoomTypeConfig
    {
        public string Prefix { get; set; }
        public int Count { get; set; }
    }

    public class Room
    {
        public int Id { get; set; }
        public int TypeIndex { get; set; }
        public string Name { get; set; }
        public bool Custom { get; set; }
    }

    public class GroupRoomAssign
    {
        public int LevelIndex { get; set; }
        public int GroupNum { get; set; }
        public int RoomId { get; set; }
    }

    public class TefwijSettings
    {
        public int InfoAssignment { get; set; }
        public int ArtAssignment { get; set; }
        public int TdGrouping { get; set; }
    }

    public class RoomChoice
    {
        public int Id { get; set; }
        public string Label { get; set; }

        /// <summary>
        /// Returning Label lets a combo box bound to RoomChoice objects show the label text.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }
}
