/*
 * Reads and writes the school's facility setup in the Access database: the five room types, the
 * actual rooms, the room assigned to each group, and the single row of tefwij (grouping) settings.
 * Each of the four data sets has a cached Load that checks DataCache first and otherwise reads
 * through its Uncached method and stores the result. Each Save replaces the whole table inside one
 * AccessDb transaction, calls NotifyDataChanged and then refreshes the matching cache entry.
 * SyncRoomsFromConfigs rebuilds the room list from the per-type counts. Group assignments use 0
 * for unset and -1 for mobile, and the tefwij settings are checked against the curriculum both on
 * load and before saving.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Zensalix.Models;
using Zensalix.Services.Access;

namespace Zensalix.Services
{
    public static class FacilityService
    {
        // ══════════════════════════════════════════════════════
        //  الأقسام (RoomTypes)
        // ══════════════════════════════════════════════════════

        public static int RoomTypeIndexByCode(string code)
        {
            // Returns the position of the code among the five room-type codes, compared
            // case-insensitively, or -1 for a null, empty or unknown code.
            if (string.IsNullOrEmpty(code)) return -1;
            for (int i = 0; i < 5; i++)
                if (FacilityConstants.RoomTypeCodes[i].Equals(code, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>إعدادات الأقسام الخمسة (من الذاكرة المؤقتة إن وُجدت).</summary>
        public static RoomTypeConfig[] LoadRoomTypeConfigs()
        {
            // Cache first. The database is read only on a miss, and that result becomes the cached
            // value.
            if (DataCache.TryGetRoomTypes(out var c)) return c;
            var result = LoadRoomTypeConfigsUncached();
            DataCache.SetRoomTypes(result);
            return result;
        }

        internal static RoomTypeConfig[] LoadRoomTypeConfigsUncached()
        {
            // Every slot starts with its default prefix and a count of zero, so types that have no
            // row in the table still come back as valid entries.
            var configs = new RoomTypeConfig[5];
            for (int i = 0; i < 5; i++)
                configs[i] = new RoomTypeConfig { Prefix = FacilityConstants.RoomTypeDefaultPrefix[i], Count = 0 };

            DataTable dt = AccessDb.Query("SELECT TypeIndex, TypeCode, Prefix, RoomCount FROM RoomTypes");
            // The built-in defaults apply only when the table has no rows at all. A table whose
            // rows all hold a zero count yields zero rooms of every type.
            if (dt.Rows.Count == 0)
            {
                // البيانات الافتراضية: 8 قاعات من القسم الأول + قاعة واحدة من القسم الثاني
                configs[0].Count = 8;
                configs[1].Count = 1;
                return configs;
            }

            foreach (DataRow row in dt.Rows)
            {
                int idx = Convert.ToInt32(row["TypeIndex"]);
                // Rows with a type index outside 0..4 are skipped. If two rows share an index, the
                // later one read overwrites the earlier.
                if (idx < 0 || idx >= 5) continue;
                string prefix = Convert.ToString(row["Prefix"]);
                // A blank stored prefix falls back to the default prefix for that index. Any other
                // prefix is trimmed before use.
                if (string.IsNullOrWhiteSpace(prefix)) prefix = FacilityConstants.RoomTypeDefaultPrefix[idx];
                int count = Convert.ToInt32(row["RoomCount"]);
                // The count is clamped to 0..50, so a stored 75 becomes 50 and -3 becomes 0.
                if (count < 0) count = 0;
                if (count > 50) count = 50;
                configs[idx].Prefix = prefix.Trim();
                configs[idx].Count = count;
            }
            return configs;
        }

        public static void SaveRoomTypeConfigs(RoomTypeConfig[] configs)
        {
            // Deletes every row and then writes exactly five rows, indexed 0..4, inside one
            // transaction. The configs array therefore needs at least five non-null entries.
            AccessDb.RunInTransaction((conn, tx) =>
            {
                AccessDb.Execute(conn, tx, "DELETE FROM RoomTypes");
                for (int i = 0; i < 5; i++)
                {
                    // Applies the same prefix fallback and 0..50 clamp as the loader, so a save
                    // followed by a load gives the same values.
                    string prefix = string.IsNullOrWhiteSpace(configs[i].Prefix)
                        ? FacilityConstants.RoomTypeDefaultPrefix[i] : configs[i].Prefix.Trim();
                    int count = configs[i].Count;
                    if (count < 0) count = 0;
                    if (count > 50) count = 50;
                    AccessDb.Execute(conn, tx,
                        "INSERT INTO RoomTypes (TypeIndex, TypeCode, Prefix, RoomCount) VALUES (?, ?, ?, ?)",
                        AccessDb.P("@i", i),
                        AccessDb.P("@c", FacilityConstants.RoomTypeCodes[i]),
                        AccessDb.P("@p", prefix),
                        AccessDb.P("@n", count));
                }
            });
            AccessDb.NotifyDataChanged();
            // The cache receives the caller's array itself, while the rows written hold the
            // trimmed and clamped values.
            DataCache.SetRoomTypes(configs);
        }

        // ══════════════════════════════════════════════════════
        //  القاعات الفعلية (Rooms)
        // ══════════════════════════════════════════════════════

        public static List<Room> LoadRooms()
        {
            if (DataCache.TryGetRooms(out var c)) return c;
            var result = LoadRoomsUncached();
            DataCache.SetRooms(result);
            return result;
        }

        internal static List<Room> LoadRoomsUncached()
        {
            var list = new List<Room>();
            // Ordering by Id fixes the order of rooms within each type. SyncRoomsFromConfigs
            // reuses rooms in that order.
            DataTable dt = AccessDb.Query("SELECT Id, TypeIndex, RoomName, IsCustom FROM Rooms ORDER BY Id");
            foreach (DataRow row in dt.Rows)
            {
                int ti = Convert.ToInt32(row["TypeIndex"]);
                // An out-of-range type index is mapped to type 0, so the room is kept rather than
                // dropped. The room-type loader skips such rows instead.
                if (ti < 0 || ti >= 5) ti = 0;
                list.Add(new Room
                {
                    Id = Convert.ToInt32(row["Id"]),
                    TypeIndex = ti,
                    Name = Convert.ToString(row["RoomName"]) ?? "",
                    Custom = Convert.ToInt32(row["IsCustom"]) != 0
                });
            }
            return list;
        }

        public static void SaveRooms(IList<Room> rooms)
        {
            AccessDb.RunInTransaction((conn, tx) =>
            {
                // Full replace. The table ends up holding exactly the rooms passed in, with their
                // existing Ids.
                AccessDb.Execute(conn, tx, "DELETE FROM Rooms");
                foreach (Room r in rooms)
                {
                    AccessDb.Execute(conn, tx,
                        "INSERT INTO Rooms (Id, TypeIndex, RoomName, IsCustom) VALUES (?, ?, ?, ?)",
                        AccessDb.P("@id", r.Id),
                        AccessDb.P("@t", r.TypeIndex),
                        AccessDb.P("@n", r.Name ?? ""),
                        AccessDb.P("@c", r.Custom ? 1 : 0));
                }
            });
            AccessDb.NotifyDataChanged();
            // The cache gets a new list holding the same Room objects, so adding to or removing
            // from the caller's list later does not change the cached list.
            DataCache.SetRooms(rooms != null ? new List<Room>(rooms) : new List<Room>());
        }

        /// <summary>ينسّق القاعات مع إعدادات الأقسام: اسم افتراضي (بادئة + رقم) للقاعات غير المُسماة من المستخدم.</summary>
        public static List<Room> SyncRoomsFromConfigs(RoomTypeConfig[] configs, List<Room> oldRooms)
        {
            // New rooms are numbered upward from the highest existing Id across all types, so Ids
            // are never reused. With old Ids 1..9, three new rooms get 10, 11 and 12.
            int nextId = oldRooms.Count == 0 ? 0 : oldRooms.Max(r => r.Id);
            var result = new List<Room>();
            for (int t = 0; t < 5; t++)
            {
                // For each type, the first Count existing rooms are reused in their list order.
                // Rooms beyond Count are left out of the result, and missing positions get new
                // rooms.
                var keep = oldRooms.Where(r => r.TypeIndex == t).ToList();
                for (int i = 1; i <= configs[t].Count; i++)
                {
                    if (i <= keep.Count)
                    {
                        // Reused Room objects are changed in place, so renaming here also changes
                        // the entries in oldRooms.
                        Room r = keep[i - 1];
                        // Only rooms not named by the user are renamed to prefix plus position;
                        // for example, prefix "A" at position 3 gives "A3". Custom names survive a
                        // count change.
                        if (!r.Custom)
                            r.Name = configs[t].Prefix + i; // إعادة تسمية تلقائية
                        result.Add(r);
                    }
                    else
                    {
                        nextId++;
                        result.Add(new Room
                        {
                            Id = nextId,
                            TypeIndex = t,
                            Name = configs[t].Prefix + i,
                            Custom = false
                        });
                    }
                }
            }
            // The result is ordered by type 0..4 and then by position within the type.
            return result;
        }

        public static List<Room> RoomsOfType(IList<Room> rooms, int typeIndex)
        {
            return rooms.Where(r => r.TypeIndex == typeIndex).ToList();
        }

        /// <summary>هل القاعة مستعملة في أي درس مبرمج في جدول التوقيت.</summary>
        public static bool IsRoomUsed(
            Room room,
            IList<GroupRoomAssign> assigns = null,
            IList<TimetableCell> cells = null)
        {
            if (room == null) return false;

            // الاعتماد على خلايا جدول التوقيت فقط — لا نقارن بإسنادات الأفواج
            cells = cells ?? TimetableService.Load();
            if (cells == null || cells.Count == 0) return false;

            string rn = (room.Name ?? string.Empty).Trim();

            foreach (TimetableCell cell in cells)
            {
                // Cells without a lesson, such as empty slots, never mark a room as used.
                if (!IsScheduledLesson(cell)) continue;

                // A match by Id is checked first and only for positive Ids. After that the room
                // can still match by name.
                if (room.Id > 0 && cell.RoomId == room.Id)
                    return true;

                // A blank room name skips name matching, so it cannot match cells whose room text
                // is also empty.
                if (rn.Length == 0) continue;

                // The room name is trimmed but cell values are compared as stored, ignoring case.
                // The cell's Name only counts in timetables of kind Room.
                if (string.Equals(cell.Room, rn, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (cell.Kind == TimetableKind.Room
                    && string.Equals(cell.Name, rn, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>درس مبرمج (مادة من المقرر أو نص مادة).</summary>
        private static bool IsScheduledLesson(TimetableCell cell)
        {
            if (cell == null) return false;
            // A non-negative SubjectId counts as a lesson even with empty subject text. A negative
            // one needs non-blank Subject text.
            if (cell.SubjectId >= 0) return true;
            return !string.IsNullOrWhiteSpace(cell.Subject);
        }

        /// <summary>يفصل القاعة عن كل الأفواج المسندة إليها في مصفوفة التعيين.</summary>
        public static void UnassignRoom(IList<GroupRoomAssign> assigns, int roomId)
        {
            if (assigns == null || roomId <= 0) return;
            // Walks backwards so that RemoveAt does not shift items that have not been visited
            // yet, which removes every matching row. Non-positive ids are ignored, so mobile (-1)
            // rows are never removed here.
            for (int i = assigns.Count - 1; i >= 0; i--)
            {
                var a = assigns[i];
                if (a != null && a.RoomId == roomId)
                    assigns.RemoveAt(i);
            }
        }

        /// <summary>يحذف كل القاعات من الجدول، يُفرّغ الإسنادات، ويصفّر عدد الأقسام (مع الاحتفاظ ببادئات الترقيم).</summary>
        public static void ClearAllRooms(IList<RoomTypeConfig> keepPrefixes = null)
        {
            // Three separate saves follow, each in its own transaction: rooms, then assignments,
            // then room-type counts.
            SaveRooms(new List<Room>());
            SaveGroupRoomAssigns(new List<GroupRoomAssign>());

            // The given prefixes are used only when there are exactly five of them. Otherwise the
            // stored configs are used.
            var configs = keepPrefixes != null
                ? keepPrefixes.ToArray()
                : LoadRoomTypeConfigs();
            if (configs == null || configs.Length != 5)
                configs = LoadRoomTypeConfigs();
            for (int i = 0; i < 5; i++)
            {
                // Null entries get the default prefix. Every count is set to zero while prefixes
                // stay as they are.
                if (configs[i] == null)
                    configs[i] = new RoomTypeConfig { Prefix = FacilityConstants.RoomTypeDefaultPrefix[i] };
                configs[i].Count = 0;
            }
            SaveRoomTypeConfigs(configs);
        }

        public static string RoomNameById(IList<Room> rooms, int id)
        {
            // Returns the first room with that Id, or an empty string if no room has it.
            var r = rooms.FirstOrDefault(x => x.Id == id);
            return r == null ? "" : r.Name;
        }

        public static string RoomsSummary(IList<Room> rooms, RoomTypeConfig[] configs)
        {
            // Starts with the total room count, then adds one line per type whose configured count
            // is positive, showing the prefix followed by "1..". The per-type figures come from
            // the configs, not from counting the rooms.
            if (rooms.Count == 0) return "لم يتم تعريف القاعات بعد.";
            var sb = new StringBuilder();
            sb.Append("عدد القاعات: ").Append(rooms.Count);
            for (int i = 0; i < 5; i++)
                if (configs[i].Count > 0)
                    sb.AppendLine().Append("• ").Append(FacilityConstants.RoomTypeNames[i])
                      .Append(": ").Append(configs[i].Count).Append(" (").Append(configs[i].Prefix).Append("1..)");
            return sb.ToString();
        }

        // ══════════════════════════════════════════════════════
        //  التعيين ← الأفواج (GroupRoomAssigns)
        // ══════════════════════════════════════════════════════

        public static List<GroupRoomAssign> LoadGroupRoomAssigns()
        {
            if (DataCache.TryGetGroupRooms(out var c)) return c;
            var result = LoadGroupRoomAssignsUncached();
            DataCache.SetGroupRooms(result);
            return result;
        }

        internal static List<GroupRoomAssign> LoadGroupRoomAssignsUncached()
        {
            var list = new List<GroupRoomAssign>();
            // Values are taken as stored with no range checks. Room ids of 0 or -1 keep their
            // meanings of unset and mobile.
            DataTable dt = AccessDb.Query("SELECT LevelIndex, GroupNum, RoomId FROM GroupRoomAssigns");
            foreach (DataRow row in dt.Rows)
                list.Add(new GroupRoomAssign
                {
                    LevelIndex = Convert.ToInt32(row["LevelIndex"]),
                    GroupNum = Convert.ToInt32(row["GroupNum"]),
                    RoomId = Convert.ToInt32(row["RoomId"])
                });
            return list;
        }

        public static void SaveGroupRoomAssigns(IList<GroupRoomAssign> items)
        {
            AccessDb.RunInTransaction((conn, tx) =>
            {
                // Full replace of all assignment rows in one transaction.
                AccessDb.Execute(conn, tx, "DELETE FROM GroupRoomAssigns");
                foreach (GroupRoomAssign a in items)
                    AccessDb.Execute(conn, tx,
                        "INSERT INTO GroupRoomAssigns (LevelIndex, GroupNum, RoomId) VALUES (?, ?, ?)",
                        AccessDb.P("@l", a.LevelIndex),
                        AccessDb.P("@g", a.GroupNum),
                        AccessDb.P("@r", a.RoomId));
            });
            AccessDb.NotifyDataChanged();
            // The cache gets a copy of the list, as SaveRooms does.
            DataCache.SetGroupRooms(items != null ? new List<GroupRoomAssign>(items) : new List<GroupRoomAssign>());
        }

        /// <summary>عدد الأفواج التي ليست لها قاعة ثابتة (غير مُعرّفة أو متنقلة).</summary>
        public static int CountMobileGroups()
        {
            // A group counts when its lookup gives 0 (no row, or unset) or -1 (mobile). Null
            // groups are skipped.
            List<SchoolGroup> groups = SchoolDataService.BuildGroups(SchoolDataService.LoadGroupCounts());
            List<GroupRoomAssign> assigns = LoadGroupRoomAssigns();
            int n = 0;
            if (groups == null) return 0;
            foreach (SchoolGroup g in groups)
                if (g != null && GetGroupRoomId(assigns, g.LevelIndex, g.GroupNum) <= 0)
                    n++;
            return n;
        }

        /// <summary>القاعة المعيّنة للفوج: قيمة موجبة = قاعة فعلية، 0 = غير مُعرّف، -1 = متنقل.</summary>
        public static int GetGroupRoomId(IList<GroupRoomAssign> items, int levelIndex, int groupNum)
        {
            // The first matching row wins. A group with no row reads as 0, meaning unset.
            foreach (GroupRoomAssign a in items)
                if (a.LevelIndex == levelIndex && a.GroupNum == groupNum) return a.RoomId;
            return 0;
        }

        public static void SetGroupRoomId(List<GroupRoomAssign> items, int levelIndex, int groupNum, int roomId)
        {
            // Unset is stored as the absence of a row. Every row for the group is removed instead
            // of writing 0, which keeps no row as the only form of unset.
            if (roomId == 0)
            {
                // غير مُعرّف: حذف السطر (الحالة الافتراضية = 0 غير مُعرّف)
                items.RemoveAll(x => x.LevelIndex == levelIndex && x.GroupNum == groupNum);
                return;
            }
            // Updates the first matching row, or appends one. For example, setting -1 for level 0,
            // group 2 adds a row that marks that group as mobile.
            foreach (GroupRoomAssign a in items)
            {
                if (a.LevelIndex == levelIndex && a.GroupNum == groupNum)
                {
                    a.RoomId = roomId;
                    return;
                }
            }
            items.Add(new GroupRoomAssign { LevelIndex = levelIndex, GroupNum = groupNum, RoomId = roomId });
        }

        public static string GroupRoomStatusText(int roomId, IList<Room> rooms)
        {
            // Positive ids are looked up by name. An id with no matching room falls back to a
            // label such as "قاعة #7".
            if (roomId == 0) return "— غير مُعرّف —";
            if (roomId == -1) return "متنقل (بدون قاعة ثابتة)";
            string nm = RoomNameById(rooms, roomId);
            return string.IsNullOrEmpty(nm) ? ("قاعة #" + roomId) : nm;
        }

        // هل القاعة مُسندة مسبقاً لفوج آخر (باستثناء الخلية الحالية)؟
        public static bool IsTeachingRoomTaken(IList<GroupRoomAssign> items, int roomId, int exceptLevel, int exceptGroup)
        {
            // Unset and mobile values never count as taken, so any number of groups can be mobile.
            // Only the group that matches both the excepted level and the excepted group number is
            // ignored.
            if (roomId <= 0) return false;
            foreach (GroupRoomAssign a in items)
                if (a.RoomId == roomId && (a.LevelIndex != exceptLevel || a.GroupNum != exceptGroup))
                    return true;
            return false;
        }

        // ══════════════════════════════════════════════════════
        //  إعدادات التفويج (TefwijSettings)
        // ══════════════════════════════════════════════════════

        public static TefwijSettings DefaultTefwijSettings()
        {
            // All three options at zero: assignment to whole groups and the first grouping method.
            return new TefwijSettings { InfoAssignment = 0, ArtAssignment = 0, TdGrouping = 0 };
        }

        /// <summary>هل يوجد مستوى واحد على الأقل وفيه الإعلام الآلي بساعتين في المقرر؟ (شرط تفعيل التفويج الفرعي)</summary>
        public static bool InfoSousGroupesAllowed()
        {
            CurriculumEntry[,] cur = CurriculumService.Load();
            // Loads the curriculum on each call. True as soon as any level has 2 or more schedule
            // units in subject column 11.
            for (int li = 0; li < SchoolConstants.LevelCount; li++)
                if (cur[li, 11].ScheduleUnits >= 2) return true;
            return false;
        }

        /// <summary>مستوى مؤهل للتفويج الفرعي للإعلام الآلي: 2 ساعة معلوماتية في المقرر.</summary>
        public static bool InfoTefwijEligibleAtLevel(int levelIndex)
        {
            // Levels outside the valid range are never eligible.
            if (levelIndex < 0 || levelIndex >= SchoolConstants.LevelCount) return false;
            return CurriculumService.Load()[levelIndex, 11].ScheduleUnits >= 2;
        }

        /// <summary>هل يوجد مستوى واحد على الأقل مؤهل لتفويج الإعلام الآلي + التربية الفنية؟ (شرط تفعيل التفويج المزدوج)</summary>
        public static bool InfoArtTefwijAllowed()
        {
            CurriculumEntry[,] cur = CurriculumService.Load();
            for (int li = 0; li < SchoolConstants.LevelCount; li++)
                if (InfoArtTefwijEligible(cur, li)) return true;
            return false;
        }

        /// <summary>مستوى مؤهل للتفويج المزدوج الإعلام + فنية: 2 ساعة معلوماتية + 2 ساعة تربية فنية في المقرر.</summary>
        public static bool InfoArtTefwijEligibleAtLevel(int levelIndex)
        {
            if (levelIndex < 0 || levelIndex >= SchoolConstants.LevelCount) return false;
            return InfoArtTefwijEligible(CurriculumService.Load(), levelIndex);
        }

        private static bool InfoArtTefwijEligible(CurriculumEntry[,] curriculum, int levelIndex)
        {
            // Both subject columns 11 and 12 need 2 or more schedule units at that level; a single
            // unit in either one fails.
            if (curriculum == null || levelIndex < 0 || levelIndex >= SchoolConstants.LevelCount) return false;
            return curriculum[levelIndex, 11].ScheduleUnits >= 2
                && curriculum[levelIndex, 12].ScheduleUnits >= 2;
        }

        /// <summary>تعطيل الخيارات المحفوظة لتفويج لا يوجد أي مستوى مؤهل له.</summary>
        public static void NormalizeTefwijAgainstCurriculum(TefwijSettings settings)
        {
            // Order matters. Turning off InfoAssignment also turns off ArtAssignment, so the
            // second check then does nothing.
            if (settings.InfoAssignment == 1 && !InfoSousGroupesAllowed())
            {
                settings.InfoAssignment = 0;
                settings.ArtAssignment = 0;
            }
            if (settings.ArtAssignment == 1 && !InfoArtTefwijAllowed())
            {
                settings.ArtAssignment = 0;
                // Dropping ArtAssignment sets TdGrouping 2 back to 0 and leaves 1 unchanged.
                if (settings.TdGrouping == 2) settings.TdGrouping = 0;
            }
        }

        public static TefwijSettings LoadTefwijSettings()
        {
            if (DataCache.TryGetTefwij(out var c)) return c;
            var result = LoadTefwijSettingsUncached();
            DataCache.SetTefwij(result);
            return result;
        }

        internal static TefwijSettings LoadTefwijSettingsUncached()
        {
            // The defaults are kept when no row with Id=1 exists.
            TefwijSettings s = DefaultTefwijSettings();
            DataTable dt = AccessDb.Query("SELECT InfoAssignment, ArtAssignment, TdGrouping FROM TefwijSettings WHERE Id=1");
            if (dt.Rows.Count > 0)
            {
                DataRow row = dt.Rows[0];
                s.InfoAssignment = Convert.ToInt32(row["InfoAssignment"]);
                s.ArtAssignment = Convert.ToInt32(row["ArtAssignment"]);
                s.TdGrouping = Convert.ToInt32(row["TdGrouping"]);
            }
            // Values outside their allowed sets become 0. Art needs Info, and TdGrouping 2 goes
            // with Art=1. For example, a stored (0,1,2) becomes (0,0,0), and (1,1,0) becomes
            // (1,1,2).
            if (s.InfoAssignment != 0 && s.InfoAssignment != 1) s.InfoAssignment = 0;
            if (s.ArtAssignment != 0 && s.ArtAssignment != 1) s.ArtAssignment = 0;
            if (s.InfoAssignment == 0) s.ArtAssignment = 0;
            if (s.TdGrouping != 0 && s.TdGrouping != 1 && s.TdGrouping != 2) s.TdGrouping = 0;
            if (s.ArtAssignment == 1 && s.TdGrouping != 2) s.TdGrouping = 2;
            if (s.ArtAssignment == 0 && s.TdGrouping == 2) s.TdGrouping = 0;
            // Then options that no level of the current curriculum supports are turned off.
            NormalizeTefwijAgainstCurriculum(s);
            return s;
        }

        public static void SaveTefwijSettings(TefwijSettings settings)
        {
            // The caller's object is changed in place against the curriculum only; the value-range
            // rules of the loader are not applied here.
            NormalizeTefwijAgainstCurriculum(settings);
            AccessDb.RunInTransaction((conn, tx) =>
            {
                // Only a single settings row with Id=1 is kept; it is deleted and written again.
                AccessDb.Execute(conn, tx, "DELETE FROM TefwijSettings WHERE Id=1");
                AccessDb.Execute(conn, tx,
                    "INSERT INTO TefwijSettings (Id, InfoAssignment, ArtAssignment, TdGrouping) VALUES (1, ?, ?, ?)",
                    AccessDb.P("@i", settings.InfoAssignment),
                    AccessDb.P("@a", settings.ArtAssignment),
                    AccessDb.P("@t", settings.TdGrouping));
            });
            AccessDb.NotifyDataChanged();
            DataCache.SetTefwij(settings);
        }

        public static string InfoAssignmentText(int value)
        {
            // Any value other than 1 gets the whole-group text. The same wording is used for both
            // the computing and the art option.
            return value == 1 ? "الإسناد إلى الأفواج الفرعية" : "الإسناد إلى الأفواج";
        }

        public static string TdGroupingText(int value)
        {
            // Only 1 and 2 have their own text. Any other value, including 0, gets the default
            // text.
            switch (value)
            {
                case 1:  return "إعلام آلي/مكتبة + مكتبة/إعلام آلي";
                case 2:  return "إعلام آلي/تربية تشكيلية";
                default: return "إعلام آلي مع أ.م. فرنسية/إنجليزية (ساعتان متتاليتان)";
            }
        }

        public static string TefwijSummary(TefwijSettings settings)
        {
            var sb = new StringBuilder();
            sb.AppendLine("الإعلام الآلي: " + InfoAssignmentText(settings.InfoAssignment));
            sb.Append("التربية التشكيلية: ").Append(InfoAssignmentText(settings.ArtAssignment));
            sb.AppendLine();
            sb.Append("فرنسية/إنجليزية موجهة: نفس الحصة لكل فوج في جميع المستويات (نصفان متزامنان)");
            // The grouping method is described only when sub-group assignment is on, with extra
            // detail for methods 2 and 0. When it is off and no level qualifies, an explanation of
            // the 2-hour condition is added instead.
            if (settings.InfoAssignment == 1)
            {
                sb.AppendLine();
                sb.Append("طريقة التفويج: ").Append(TdGroupingText(settings.TdGrouping));
                if (settings.TdGrouping == 2)
                {
                    sb.AppendLine();
                    sb.Append("كتلة واحدة أسبوعياً (ساعتان متتاليتان) مع تبادل القسمين، ")
                      .Append("تبدأ ص1 أو ص3 صباحاً أو م1 أو م2 مساءً. ")
                      .Append("للمستويات ذات ساعتين إعلام وساعتين تربية فنية فقط.");
                }
                else if (settings.TdGrouping == 0)
                {
                    sb.AppendLine();
                    sb.Append("كتلة واحدة: إعلام مع أ.م. لغة ثم تبادل (اللغة المعاكسة). ")
                      .Append("تبدأ بالفرنسية أو بالإنجليزية، من ص1 أو ص3 صباحاً أو م1 أو م2 مساءً.");
                }
            }
            else if (!InfoSousGroupesAllowed())
            {
                sb.AppendLine();
                sb.Append("لا يمكن تفعيل التفويج الفرعي للإعلام الآلي إلا إذا كان هناك مستوى واحد على الأقل بساعتين في المقرر");
            }
            // The art warning appears only when both options are on and no level meets both 2-hour
            // conditions. This check loads the curriculum again.
            if (settings.InfoAssignment == 1 && settings.ArtAssignment == 1 && !InfoArtTefwijAllowed())
            {
                sb.AppendLine();
                sb.Append("لا يمكن تفويج الإعلام الآلي مع التربية الفنية إلا إذا كان للمستوى المعني ساعتان في المقرر لكلتا المادتين (وليس ساعة واحدة)");
            }
            return sb.ToString();
        }
    }
}
