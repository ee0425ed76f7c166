/*
 * Loads and saves one settings row of timetable constraints, plus per-subject preferred and
 * rejected hour names, as an ExtraConstraints object. Load returns the copy held by DataCache when
 * there is one. Otherwise LoadUncached reads the row, falling back to shorter column lists so that
 * databases with fewer columns still load, and then rebuilds the per-subject hour dictionaries and
 * their flag arrays. Save clamps and normalizes the object in place, rewrites all the tables in
 * one transaction, calls NotifyDataChanged and caches that same instance. Room-type lists are
 * stored as comma-separated integers from 0 to 4 and are handled by the public helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Zensalix.Services.Access;
using Zensalix.Models;

namespace Zensalix.Services
{
    public static class ExtraConstraintsService
    {
        /// <summary>
        /// Builds a new object on every call, so callers such as the room-type fallbacks below can
        /// take its lists without sharing them with any other instance.
        /// </summary>
        public static ExtraConstraints Default()
        {
            return new ExtraConstraints();
        }

        /// <summary>
        /// On a cache hit, the full-morning and full-evening flags are cleared on the cached
        /// instance itself before it is returned. This matches LoadUncached and Save, so callers
        /// never see those flags set. On a miss the result is read from the database and stored in
        /// the cache.
        /// </summary>
        public static ExtraConstraints Load()
        {
            ExtraConstraints cached;
            if (DataCache.TryGetExtra(out cached))
            {
                // TryGetExtra can report success while handing back null; in that case null is
                // returned unchanged to the caller.
                if (cached != null)
                {
                    cached.StudentsFullMorning = false;
                    cached.StudentsFullEvening = false;
                }
                return cached;
            }

            ExtraConstraints c = LoadUncached();
            DataCache.SetExtra(c);
            return c;
        }

        /// <summary>
        /// Always reads the extra-constraint tables fresh from the database.  Used by <see cref="Load"/>
        /// when the in-memory cache is empty.
        /// </summary>
        internal static ExtraConstraints LoadUncached()
        {
            // Starting from defaults means any column that is absent, or any missing Id=1 row,
            // leaves the matching field at its default value.
            ExtraConstraints c = Default();

            DataTable dt;
            // Three attempts with narrower column lists: if the full SELECT fails, for example
            // because a column does not exist, the second is tried, then the third. If the third
            // one fails, its exception goes to the caller. The optional columns are checked later
            // with Columns.Contains for this reason.
            try
            {
                dt = AccessDb.Query(
                    "SELECT StudentsEarlyStart, TeacherMinHoursDaily, TeacherMinHoursValue, TeacherMaxHoursDaily, TeacherMaxHoursValue, TeacherMaxGapsWeek, TeacherMaxGapsValue, TeacherMaxHoursContinuously, TeacherMaxHoursContinuouslyValue, TeacherMinMorningHours, TeacherMinMorningHoursValue, TeacherMaxMorningHours, TeacherMaxMorningHoursValue, TeacherMinEveningHours, TeacherMinEveningHoursValue, TeacherMaxEveningHours, TeacherMaxEveningHoursValue, StudentsFullMorning, StudentsMinMorningHoursValue, StudentsEarlyEveningStart, StudentsFullEvening, StudentsMinEveningHoursValue, StudentsMobileSameRoomPerPeriod, SubjectPreferredStarts, SubjectRejectedStarts, FrEnNotSamePeriod, NoRepeatSocialStudiesSameDay, RequireNoRepeatSubjectSameDay, SubjectPreferredRooms, SpoPreferredRoomTypes, PhyTpPreferredRoomTypes, SnvTpPreferredRoomTypes, InfoPreferredRoomTypes, ArtPreferredRoomTypes, TeacherClusterHoursInOnePeriod FROM ExtraConstraintSettings WHERE Id=1");
            }
            catch
            {
                try
                {
                    // This list drops the teacher morning and evening fields, the evening and room
                    // settings, the rejected-start and repeat flags, and the room-type lists; the
                    // last fallback also drops StudentsMinMorningHoursValue.
                    dt = AccessDb.Query(
                        "SELECT StudentsEarlyStart, TeacherMinHoursDaily, TeacherMinHoursValue, TeacherMaxHoursDaily, TeacherMaxHoursValue, TeacherMaxGapsWeek, TeacherMaxGapsValue, TeacherMaxHoursContinuously, TeacherMaxHoursContinuouslyValue, StudentsFullMorning, StudentsMinMorningHoursValue, SubjectPreferredStarts, FrEnNotSamePeriod FROM ExtraConstraintSettings WHERE Id=1");
                }
                catch
                {
                    dt = AccessDb.Query(
                        "SELECT StudentsEarlyStart, TeacherMinHoursDaily, TeacherMinHoursValue, TeacherMaxHoursDaily, TeacherMaxHoursValue, TeacherMaxGapsWeek, TeacherMaxGapsValue, TeacherMaxHoursContinuously, TeacherMaxHoursContinuouslyValue, StudentsFullMorning, SubjectPreferredStarts, FrEnNotSamePeriod FROM ExtraConstraintSettings WHERE Id=1");
                }
            }
            // With no Id=1 row, every field in this block keeps its default, but the hour tables
            // below are still read.
            if (dt.Rows.Count > 0)
            {
                DataRow row = dt.Rows[0];
                // Any nonzero stored integer counts as true. These columns are not guarded because
                // every query variant selects them; a NULL value here would make Convert.ToInt32
                // throw.
                c.StudentsEarlyStart = Convert.ToInt32(row["StudentsEarlyStart"]) != 0;
                c.TeacherMinHoursDaily = Convert.ToInt32(row["TeacherMinHoursDaily"]) != 0;
                // Values are forced into range on load; for example, a stored 15 becomes 12 and a
                // stored 0 becomes 1.
                c.TeacherMinHoursValue = Clamp(Convert.ToInt32(row["TeacherMinHoursValue"]), 1, 12);
                c.TeacherMaxHoursDaily = Convert.ToInt32(row["TeacherMaxHoursDaily"]) != 0;
                c.TeacherMaxHoursValue = Clamp(Convert.ToInt32(row["TeacherMaxHoursValue"]), 1, 12);
                c.TeacherMaxGapsWeek = Convert.ToInt32(row["TeacherMaxGapsWeek"]) != 0;
                c.TeacherMaxGapsValue = Clamp(Convert.ToInt32(row["TeacherMaxGapsValue"]), 0, 40);
                c.TeacherMaxHoursContinuously = Convert.ToInt32(row["TeacherMaxHoursContinuously"]) != 0;
                // Save clamps this value to the same range of 2 to 4, so loaded and saved values
                // agree.
                c.TeacherMaxHoursContinuouslyValue = Clamp(Convert.ToInt32(row["TeacherMaxHoursContinuouslyValue"]), 2, 4);
                if (dt.Columns.Contains("TeacherMinMorningHours") && row["TeacherMinMorningHours"] != DBNull.Value)
                {
                    c.TeacherMinMorningHours = Convert.ToInt32(row["TeacherMinMorningHours"]) != 0;
                }
                if (dt.Columns.Contains("TeacherMinMorningHoursValue") && row["TeacherMinMorningHoursValue"] != DBNull.Value)
                {
                    c.TeacherMinMorningHoursValue = Clamp(Convert.ToInt32(row["TeacherMinMorningHoursValue"]), 2, 4);
                }
                if (dt.Columns.Contains("TeacherMaxMorningHours") && row["TeacherMaxMorningHours"] != DBNull.Value)
                {
                    c.TeacherMaxMorningHours = Convert.ToInt32(row["TeacherMaxMorningHours"]) != 0;
                }
                if (dt.Columns.Contains("TeacherMaxMorningHoursValue") && row["TeacherMaxMorningHoursValue"] != DBNull.Value)
                {
                    c.TeacherMaxMorningHoursValue = Clamp(Convert.ToInt32(row["TeacherMaxMorningHoursValue"]), 1, 4);
                }
                if (dt.Columns.Contains("TeacherMinEveningHours") && row["TeacherMinEveningHours"] != DBNull.Value)
                {
                    c.TeacherMinEveningHours = Convert.ToInt32(row["TeacherMinEveningHours"]) != 0;
                }
                if (dt.Columns.Contains("TeacherMinEveningHoursValue") && row["TeacherMinEveningHoursValue"] != DBNull.Value)
                {
                    c.TeacherMinEveningHoursValue = Clamp(Convert.ToInt32(row["TeacherMinEveningHoursValue"]), 2, 4);
                }
                if (dt.Columns.Contains("TeacherMaxEveningHours") && row["TeacherMaxEveningHours"] != DBNull.Value)
                {
                    c.TeacherMaxEveningHours = Convert.ToInt32(row["TeacherMaxEveningHours"]) != 0;
                }
                if (dt.Columns.Contains("TeacherMaxEveningHoursValue") && row["TeacherMaxEveningHoursValue"] != DBNull.Value)
                {
                    c.TeacherMaxEveningHoursValue = Clamp(Convert.ToInt32(row["TeacherMaxEveningHoursValue"]), 1, 4);
                }
                // This flag is not taken from the row even though the full query selects it; the
                // loaded object always has it false.
                c.TeacherClusterHoursInOnePeriod = false;
                c.StudentsFullMorning = Convert.ToInt32(row["StudentsFullMorning"]) != 0;
                // If the value column is missing or NULL, a set full-morning flag is turned into a
                // minimum of 4. For example, a row read by the third query with
                // StudentsFullMorning=1 yields StudentsMinMorningHoursValue=4.
                if (dt.Columns.Contains("StudentsMinMorningHoursValue") && row["StudentsMinMorningHoursValue"] != DBNull.Value)
                {
                    c.StudentsMinMorningHoursValue = Clamp(Convert.ToInt32(row["StudentsMinMorningHoursValue"]), 2, 4);
                }
                else if (c.StudentsFullMorning)
                {
                    c.StudentsMinMorningHoursValue = 4;
                }
                if (dt.Columns.Contains("StudentsEarlyEveningStart") && row["StudentsEarlyEveningStart"] != DBNull.Value)
                {
                    c.StudentsEarlyEveningStart = Convert.ToInt32(row["StudentsEarlyEveningStart"]) != 0;
                }
                if (dt.Columns.Contains("StudentsFullEvening") && row["StudentsFullEvening"] != DBNull.Value)
                {
                    c.StudentsFullEvening = Convert.ToInt32(row["StudentsFullEvening"]) != 0;
                }
                if (dt.Columns.Contains("StudentsMinEveningHoursValue") && row["StudentsMinEveningHoursValue"] != DBNull.Value)
                {
                    c.StudentsMinEveningHoursValue = Clamp(Convert.ToInt32(row["StudentsMinEveningHoursValue"]), 2, 4);
                }
                else if (c.StudentsFullEvening)
                {
                    c.StudentsMinEveningHoursValue = 2;
                }
                if (dt.Columns.Contains("StudentsMobileSameRoomPerPeriod") && row["StudentsMobileSameRoomPerPeriod"] != DBNull.Value)
                {
                    c.StudentsMobileSameRoomPerPeriod = Convert.ToInt32(row["StudentsMobileSameRoomPerPeriod"]) != 0;
                }
                c.SubjectPreferredStarts = Convert.ToInt32(row["SubjectPreferredStarts"]) != 0;
                if (dt.Columns.Contains("SubjectRejectedStarts") && row["SubjectRejectedStarts"] != DBNull.Value)
                {
                    c.SubjectRejectedStarts = Convert.ToInt32(row["SubjectRejectedStarts"]) != 0;
                }
                c.FrEnNotSamePeriod = Convert.ToInt32(row["FrEnNotSamePeriod"]) != 0;
                if (dt.Columns.Contains("NoRepeatSocialStudiesSameDay") && row["NoRepeatSocialStudiesSameDay"] != DBNull.Value)
                {
                    c.NoRepeatSocialStudiesSameDay = Convert.ToInt32(row["NoRepeatSocialStudiesSameDay"]) != 0;
                }
                if (dt.Columns.Contains("RequireNoRepeatSubjectSameDay") && row["RequireNoRepeatSubjectSameDay"] != DBNull.Value)
                {
                    c.RequireNoRepeatSubjectSameDay = Convert.ToInt32(row["RequireNoRepeatSubjectSameDay"]) != 0;
                }
                if (dt.Columns.Contains("SubjectPreferredRooms") && row["SubjectPreferredRooms"] != DBNull.Value)
                {
                    c.SubjectPreferredRooms = Convert.ToInt32(row["SubjectPreferredRooms"]) != 0;
                }
                // Each list falls back to a fresh default list when the column is missing or NULL,
                // or when the stored text holds no valid type number.
                c.SpoPreferredRoomTypes = ReadTypeList(row, "SpoPreferredRoomTypes", Default().SpoPreferredRoomTypes);
                c.PhyTpPreferredRoomTypes = ReadTypeList(row, "PhyTpPreferredRoomTypes", Default().PhyTpPreferredRoomTypes);
                c.SnvTpPreferredRoomTypes = ReadTypeList(row, "SnvTpPreferredRoomTypes", Default().SnvTpPreferredRoomTypes);
                c.InfoPreferredRoomTypes = ReadTypeList(row, "InfoPreferredRoomTypes", Default().InfoPreferredRoomTypes);
                c.ArtPreferredRoomTypes = ReadTypeList(row, "ArtPreferredRoomTypes", Default().ArtPreferredRoomTypes);
            }

            // Clears the flags and replaces the dictionaries so nothing from the constructor
            // survives. A subject is then flagged only if at least one valid hour row, or the
            // fallback below, names it.
            for (int i = 0; i < c.PreferredSubjects.Length; i++)
            {
                c.PreferredSubjects[i] = false;
            }
            c.PreferredHoursBySubject = new Dictionary<int, List<string>>();
            for (int i = 0; i < c.RejectedSubjects.Length; i++)
            {
                c.RejectedSubjects[i] = false;
            }
            c.RejectedHoursBySubject = new Dictionary<int, List<string>>();

            // Any failure in this block is swallowed, for example a missing table or a missing
            // SubjectIndex column. The dictionary then stays empty and the fallback at the Count
            // check takes over.
            try
            {
                DataTable hourRows = AccessDb.Query(
                    "SELECT SubjectIndex, HourName FROM ExtraPreferredHours");
                foreach (DataRow r in hourRows.Rows)
                {
                    int si = r["SubjectIndex"] == DBNull.Value ? -1 : Convert.ToInt32(r["SubjectIndex"]);
                    string h = (Convert.ToString(r["HourName"]) ?? "").Trim();
                    // Rows are skipped when SubjectIndex is NULL (mapped to -1), lies outside 0 to
                    // SubjectCount-1, or has a blank name. For example, index 3 with name " H2 "
                    // is stored as "H2" under key 3, and a second "H2" for index 3 is ignored.
                    if (si < 0 || si >= SchoolConstants.SubjectCount || h.Length == 0)
                    {
                        continue;
                    }

                    List<string> list;
                    if (!c.PreferredHoursBySubject.TryGetValue(si, out list))
                    {
                        list = new List<string>();
                        c.PreferredHoursBySubject[si] = list;
                    }
                    if (!list.Contains(h))
                    {
                        list.Add(h);
                    }
                    c.PreferredSubjects[si] = true;
                }
            }
            catch
            {
            }
            // Same parsing as the preferred hours, but rejected hours have no fallback, so a
            // failed query just leaves no rejected subjects.
            try
            {
                DataTable hourRows = AccessDb.Query(
                    "SELECT SubjectIndex, HourName FROM ExtraRejectedHours");
                foreach (DataRow r in hourRows.Rows)
                {
                    int si = r["SubjectIndex"] == DBNull.Value ? -1 : Convert.ToInt32(r["SubjectIndex"]);
                    string h = (Convert.ToString(r["HourName"]) ?? "").Trim();
                    if (si < 0 || si >= SchoolConstants.SubjectCount || h.Length == 0)
                    {
                        continue;
                    }

                    List<string> list;
                    if (!c.RejectedHoursBySubject.TryGetValue(si, out list))
                    {
                        list = new List<string>();
                        c.RejectedHoursBySubject[si] = list;
                    }
                    if (!list.Contains(h))
                    {
                        list.Add(h);
                    }
                    c.RejectedSubjects[si] = true;
                }
            }
            catch
            {
            }
            // Runs when no per-subject preferred hours were loaded, whether the query failed or
            // returned no valid rows. Subjects then come from ExtraPreferredSubjects and one
            // shared hour list is given to each of them. This subject query is not wrapped in try,
            // so its failure reaches the caller.
            if (c.PreferredHoursBySubject.Count == 0)
            {
                DataTable subs = AccessDb.Query("SELECT SubjectIndex FROM ExtraPreferredSubjects");
                foreach (DataRow r in subs.Rows)
                {
                    int si = Convert.ToInt32(r["SubjectIndex"]);
                    if (si >= 0 && si < c.PreferredSubjects.Length)
                    {
                        c.PreferredSubjects[si] = true;
                    }
                }
                List<string> globalHours = new List<string>();
                try
                {
                    // Only HourName is selected, so this still works when the hours table has no
                    // usable SubjectIndex data.
                    DataTable hours = AccessDb.Query("SELECT HourName FROM ExtraPreferredHours");
                    foreach (DataRow r in hours.Rows)
                    {
                        string h = (Convert.ToString(r["HourName"]) ?? "").Trim();
                        if (h.Length > 0 && !globalHours.Contains(h))
                        {
                            globalHours.Add(h);
                        }
                    }
                }
                catch
                {
                }
                // If no hour names exist, subjects flagged from ExtraPreferredSubjects stay true
                // but get no dictionary entry. Save later clears such flags because it rebuilds
                // them from the dictionary.
                if (globalHours.Count > 0)
                {
                    for (int si = 0; si < SchoolConstants.SubjectCount; si++)
                    {
                        if (!c.PreferredSubjects[si])
                        {
                            continue;
                        }
                        // Each subject gets its own copy; for example, subjects 1 and 4 with hours
                        // H1 and H2 both get separate lists [H1, H2], so editing one leaves the
                        // other unchanged.
                        c.PreferredHoursBySubject[si] = new List<string>(globalHours);
                    }
                }
            }

            // Cleared only after the earlier lines used them to derive the student minimum-hour
            // values, so their effect is kept only through those values.
            c.StudentsFullMorning = false;
            c.StudentsFullEvening = false;
            return c;
        }

        /// <summary>
        /// Changes the passed object in place and then caches that same instance, so the caller
        /// sees the normalized values afterwards. A null argument is replaced by a default object.
        /// </summary>
        public static void Save(ExtraConstraints c)
        {
            if (c == null)
            {
                c = Default();
            }
            c.StudentsFullMorning = false;
            c.StudentsFullEvening = false;

            // These three teacher flags are always saved as off, and their columns get a literal 0
            // below; the related value fields are still clamped and stored.
            c.TeacherMaxHoursContinuously = false;
            c.TeacherMinHoursDaily = false;
            c.TeacherMaxHoursDaily = false;
            c.TeacherMaxHoursContinuouslyValue = Clamp(c.TeacherMaxHoursContinuouslyValue, 2, 4);
            c.TeacherMinMorningHoursValue = Clamp(c.TeacherMinMorningHoursValue, 2, 4);
            c.TeacherMaxMorningHoursValue = Clamp(c.TeacherMaxMorningHoursValue, 1, 4);
            c.TeacherMinEveningHoursValue = Clamp(c.TeacherMinEveningHoursValue, 2, 4);
            c.TeacherMaxEveningHoursValue = Clamp(c.TeacherMaxEveningHoursValue, 1, 4);
            c.StudentsMinMorningHoursValue = Clamp(c.StudentsMinMorningHoursValue, 2, 4);
            c.StudentsMinEveningHoursValue = Clamp(c.StudentsMinEveningHoursValue, 2, 4);
            // Only the first valid type survives; for example, [7, 2, 3] becomes [2], and an empty
            // or all-invalid list becomes the first valid entry of the defaults.
            c.SpoPreferredRoomTypes = SingleTypeList(c.SpoPreferredRoomTypes, Default().SpoPreferredRoomTypes);
            c.PhyTpPreferredRoomTypes = SingleTypeList(c.PhyTpPreferredRoomTypes, Default().PhyTpPreferredRoomTypes);
            c.SnvTpPreferredRoomTypes = SingleTypeList(c.SnvTpPreferredRoomTypes, Default().SnvTpPreferredRoomTypes);
            c.InfoPreferredRoomTypes = SingleTypeList(c.InfoPreferredRoomTypes, Default().InfoPreferredRoomTypes);
            c.ArtPreferredRoomTypes = SingleTypeList(c.ArtPreferredRoomTypes, Default().ArtPreferredRoomTypes);
            // An array that is null or has the wrong length is replaced with a blank one of
            // SubjectCount entries; the flags are then rebuilt from the dictionaries alone, so
            // earlier flag values do not count.
            if (c.PreferredSubjects == null || c.PreferredSubjects.Length != SchoolConstants.SubjectCount)
            {
                c.PreferredSubjects = new bool[SchoolConstants.SubjectCount];
            }
            if (c.PreferredHoursBySubject == null)
            {
                c.PreferredHoursBySubject = new Dictionary<int, List<string>>();
            }
            if (c.RejectedSubjects == null || c.RejectedSubjects.Length != SchoolConstants.SubjectCount)
            {
                c.RejectedSubjects = new bool[SchoolConstants.SubjectCount];
            }
            if (c.RejectedHoursBySubject == null)
            {
                c.RejectedHoursBySubject = new Dictionary<int, List<string>>();
            }
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                c.PreferredSubjects[i] = false;
            }
            // Iterates over a ToList snapshot because entries are replaced or removed while
            // looping. Names are trimmed before Distinct, so [" A", "A", "", " "] becomes ["A"]. A
            // key with no names left, or outside 0 to SubjectCount-1, is dropped and its flag
            // stays false.
            foreach (var pair in c.PreferredHoursBySubject.ToList())
            {
                var hours = (pair.Value ?? new List<string>())
                    .Where(h => !string.IsNullOrWhiteSpace(h))
                    .Select(h => h.Trim())
                    .Distinct()
                    .ToList();
                if (hours.Count == 0 || pair.Key < 0 || pair.Key >= SchoolConstants.SubjectCount)
                {
                    c.PreferredHoursBySubject.Remove(pair.Key);
                    continue;
                }
                c.PreferredHoursBySubject[pair.Key] = hours;
                c.PreferredSubjects[pair.Key] = true;
            }
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                c.RejectedSubjects[i] = false;
            }
            // Applies the same clean-up to rejected hours, so both dictionaries hold only valid
            // keys with non-empty, trimmed, distinct names.
            foreach (var pair in c.RejectedHoursBySubject.ToList())
            {
                var hours = (pair.Value ?? new List<string>())
                    .Where(h => !string.IsNullOrWhiteSpace(h))
                    .Select(h => h.Trim())
                    .Distinct()
                    .ToList();
                if (hours.Count == 0 || pair.Key < 0 || pair.Key >= SchoolConstants.SubjectCount)
                {
                    c.RejectedHoursBySubject.Remove(pair.Key);
                    continue;
                }
                c.RejectedHoursBySubject[pair.Key] = hours;
                c.RejectedSubjects[pair.Key] = true;
            }
            // Atomic write of all five tables; if a single EXEC fails, the entire save rolls back so the DB cannot
            // be left in a half-saved state.
            AccessDb.RunInTransaction((conn, tx) =>
            {
                // Delete followed by insert keeps exactly one settings row with Id=1, whether or
                // not it existed before.
                AccessDb.Execute(conn, tx, "DELETE FROM ExtraConstraintSettings WHERE Id=1");
                // The ? placeholders are bound by position, so the order of the P arguments must
                // match the column list exactly; the parameter names are only labels.
                AccessDb.Execute(conn, tx,
                    "INSERT INTO ExtraConstraintSettings (Id, StudentsEarlyStart, TeacherMinHoursDaily, TeacherMinHoursValue, TeacherMaxHoursDaily, TeacherMaxHoursValue, TeacherMaxGapsWeek, TeacherMaxGapsValue, TeacherMaxHoursContinuously, TeacherMaxHoursContinuouslyValue, TeacherMinMorningHours, TeacherMinMorningHoursValue, TeacherMaxMorningHours, TeacherMaxMorningHoursValue, TeacherMinEveningHours, TeacherMinEveningHoursValue, TeacherMaxEveningHours, TeacherMaxEveningHoursValue, TeacherClusterHoursInOnePeriod, StudentsFullMorning, StudentsMinMorningHoursValue, StudentsEarlyEveningStart, StudentsFullEvening, StudentsMinEveningHoursValue, StudentsMobileSameRoomPerPeriod, SubjectPreferredStarts, SubjectRejectedStarts, FrEnNotSamePeriod, NoRepeatSocialStudiesSameDay, RequireNoRepeatSubjectSameDay, SubjectPreferredRooms, SpoPreferredRoomTypes, PhyTpPreferredRoomTypes, SnvTpPreferredRoomTypes, InfoPreferredRoomTypes, ArtPreferredRoomTypes) VALUES (1, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    AccessDb.P("@a", c.StudentsEarlyStart ? 1 : 0),
                    AccessDb.P("@b", 0),
                    AccessDb.P("@c", Clamp(c.TeacherMinHoursValue, 1, 12)),
                    AccessDb.P("@d", 0),
                    AccessDb.P("@e", Clamp(c.TeacherMaxHoursValue, 1, 12)),
                    AccessDb.P("@f", c.TeacherMaxGapsWeek ? 1 : 0),
                    AccessDb.P("@g", Clamp(c.TeacherMaxGapsValue, 0, 40)),
                    AccessDb.P("@h", 0),
                    AccessDb.P("@i", c.TeacherMaxHoursContinuouslyValue),
                    AccessDb.P("@tmn", c.TeacherMinMorningHours ? 1 : 0),
                    AccessDb.P("@tmnv", c.TeacherMinMorningHoursValue),
                    AccessDb.P("@tmx", c.TeacherMaxMorningHours ? 1 : 0),
                    AccessDb.P("@tmxv", c.TeacherMaxMorningHoursValue),
                    AccessDb.P("@ten", c.TeacherMinEveningHours ? 1 : 0),
                    AccessDb.P("@tenv", c.TeacherMinEveningHoursValue),
                    AccessDb.P("@tex", c.TeacherMaxEveningHours ? 1 : 0),
                    AccessDb.P("@texv", c.TeacherMaxEveningHoursValue),
                    AccessDb.P("@tcl", c.TeacherClusterHoursInOnePeriod ? 1 : 0),
                    AccessDb.P("@j", c.StudentsFullMorning ? 1 : 0),
                    AccessDb.P("@jm", c.StudentsMinMorningHoursValue),
                    AccessDb.P("@je", c.StudentsEarlyEveningStart ? 1 : 0),
                    AccessDb.P("@jf", c.StudentsFullEvening ? 1 : 0),
                    AccessDb.P("@jg", c.StudentsMinEveningHoursValue),
                    AccessDb.P("@jh", c.StudentsMobileSameRoomPerPeriod ? 1 : 0),
                    AccessDb.P("@k", c.SubjectPreferredStarts ? 1 : 0),
                    AccessDb.P("@kr", c.SubjectRejectedStarts ? 1 : 0),
                    AccessDb.P("@l", c.FrEnNotSamePeriod ? 1 : 0),
                    AccessDb.P("@ss", c.NoRepeatSocialStudiesSameDay ? 1 : 0),
                    AccessDb.P("@rsd", c.RequireNoRepeatSubjectSameDay ? 1 : 0),
                    AccessDb.P("@pr", c.SubjectPreferredRooms ? 1 : 0),
                    AccessDb.P("@spo", FormatTypeList(c.SpoPreferredRoomTypes)),
                    AccessDb.P("@phy", FormatTypeList(c.PhyTpPreferredRoomTypes)),
                    AccessDb.P("@snv", FormatTypeList(c.SnvTpPreferredRoomTypes)),
                    AccessDb.P("@inf", FormatTypeList(c.InfoPreferredRoomTypes)),
                    AccessDb.P("@art", FormatTypeList(c.ArtPreferredRoomTypes)));
                // Subject rows are written only from dictionary keys, so after the clean-up above
                // every saved subject has at least one hour row. Each hour row also carries
                // SubjectIndex, which is what the per-subject read in LoadUncached expects.
                AccessDb.Execute(conn, tx, "DELETE FROM ExtraPreferredSubjects");
                AccessDb.Execute(conn, tx, "DELETE FROM ExtraPreferredHours");
                foreach (var pair in c.PreferredHoursBySubject)
                {
                    AccessDb.Execute(conn, tx,
                        "INSERT INTO ExtraPreferredSubjects (SubjectIndex) VALUES (?)",
                        AccessDb.P("@s", pair.Key));
                    foreach (var h in pair.Value)
                    {
                        AccessDb.Execute(conn, tx,
                            "INSERT INTO ExtraPreferredHours (HourName, SubjectIndex) VALUES (?, ?)",
                            AccessDb.P("@h", h),
                            AccessDb.P("@s", pair.Key));
                    }
                }
                // Rejected subjects and hours are fully replaced in the same transaction, using
                // the same pattern as the preferred tables.
                AccessDb.Execute(conn, tx, "DELETE FROM ExtraRejectedSubjects");
                AccessDb.Execute(conn, tx, "DELETE FROM ExtraRejectedHours");
                foreach (var pair in c.RejectedHoursBySubject)
                {
                    AccessDb.Execute(conn, tx,
                        "INSERT INTO ExtraRejectedSubjects (SubjectIndex) VALUES (?)",
                        AccessDb.P("@s", pair.Key));
                    foreach (var h in pair.Value)
                    {
                        AccessDb.Execute(conn, tx,
                            "INSERT INTO ExtraRejectedHours (HourName, SubjectIndex) VALUES (?, ?)",
                            AccessDb.P("@h", h),
                            AccessDb.P("@s", pair.Key));
                    }
                }
            });
            // Reached only if RunInTransaction returns without throwing; an exception skips both
            // the notification and the cache update.
            AccessDb.NotifyDataChanged();
            // Update the in-memory cache to match what we just wrote so any further reads
            // observe the freshly-saved constraint set without round-tripping through the database.
            DataCache.SetExtra(c);
        }

        /// <summary>
        /// Bounds are inclusive; for example, Clamp(5, 2, 4) is 4 and Clamp(1, 2, 4) is 2.
        /// </summary>
        private static int Clamp(int v, int min, int max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        /// <summary>
        /// Falls back to the normalized defaults when the row or table is null, when the column was
        /// not selected (as with the narrower queries), or when the value is NULL.
        /// </summary>
        private static List<int> ReadTypeList(DataRow row, string column, List<int> defaults)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return NormalizeTypeList(defaults, defaults);
            }
            return ParseTypeList(Convert.ToString(row[column]), defaults);
        }

        /// <summary>
        /// Splits on commas, semicolons, pipes and spaces, and keeps integers from 0 to 4 in
        /// first-seen order without repeats. For example, "3;1, 3|9 x" gives [3, 1]. If nothing
        /// valid remains, the normalized defaults are returned, which can be empty.
        /// </summary>
        public static List<int> ParseTypeList(string raw, List<int> defaults)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return NormalizeTypeList(defaults, defaults);
            }
            List<int> result = new List<int>();
            string[] parts = raw.Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in parts)
            {
                int parsed;
                if (int.TryParse(p.Trim(), out parsed) && parsed >= 0 && parsed < 5 && !result.Contains(parsed))
                {
                    result.Add(parsed);
                }
            }
            if (result.Count <= 0)
            {
                return NormalizeTypeList(defaults, defaults);
            }
            return result;
        }

        /// <summary>
        /// No defaults are passed, so an input with no valid types formats to an empty string,
        /// which ParseTypeList reads back as the defaults. For example, [2, 2, 4] becomes "2,4".
        /// </summary>
        public static string FormatTypeList(IEnumerable<int> types)
        {
            return string.Join(",", NormalizeTypeList(types, null));
        }

        /// <summary>
        /// Keeps values from 0 to 4, removes repeats and preserves order. The defaults are used,
        /// after the same filtering, only when the given types yield nothing.
        /// </summary>
        public static List<int> NormalizeTypeList(IEnumerable<int> types, List<int> defaults)
        {
            List<int> result = new List<int>();
            if (types != null)
            {
                foreach (int t in types)
                {
                    if (t >= 0 && t < 5 && !result.Contains(t))
                    {
                        result.Add(t);
                    }
                }
            }
            if (result.Count == 0 && defaults != null)
            {
                foreach (int t in defaults)
                {
                    if (t >= 0 && t < 5 && !result.Contains(t))
                    {
                        result.Add(t);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the normalized list unchanged when it has zero or one entry; otherwise it
        /// returns a new list holding only the first entry.
        /// </summary>
        public static List<int> SingleTypeList(IEnumerable<int> types, List<int> defaults)
        {
            List<int> values = NormalizeTypeList(types, defaults);
            if (values.Count <= 1)
            {
                return values;
            }
            return new List<int>(new[] { values[0] });
        }
    }
}
