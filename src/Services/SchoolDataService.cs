/*
 * Reads and writes four kinds of school data through AccessDb: group counts per level, teacher
 * counts per subject, the teacher list, and teacher-to-group assignments. Each Load method returns
 * the DataCache value when one is present; otherwise it calls its Uncached twin, which queries the
 * database, and caches that result. Each Save method deletes the whole table and reinserts every
 * row inside one transaction, then calls NotifyDataChanged and replaces the cache, so a save that
 * throws leaves the cache untouched. Teacher counts and teacher subject flags share one rule:
 * subjects at indices 8 and 10 are folded into, or implied by, index 7.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Zensalix.Models;
using Zensalix.Services.Access;

namespace Zensalix.Services
{
    /// <summary>
    /// خدمة قاعدة البيانات (معدل العدادات والمعلمين والتوزيع).
    /// </summary>
    public static class SchoolDataService
    {
        // ------------------------------------------------------------------
        // معدل عدادات الشعب لكل مرحلة
        // ------------------------------------------------------------------
        public static int[] LoadGroupCounts()
        {
            // A cache hit skips the database entirely, so rows changed by other means are not seen
            // until the cache is replaced.
            if (DataCache.TryGetGroupCounts(out var cached))
            {
                return cached;
            }

            var loaded = LoadGroupCountsUncached();
            DataCache.SetGroupCounts(loaded);
            return loaded;
        }

        internal static int[] LoadGroupCountsUncached()
        {
            // Levels with no row stay at zero. If two rows share a level, the later row wins.
            var counts = new int[4];
            foreach (DataRow row in AccessDb.Query(
                "SELECT LevelIndex, GroupCount FROM GroupCounts").Rows)
            {
                int idx = Convert.ToInt32(row["LevelIndex"]);
                // Rows whose LevelIndex falls outside the four slots are dropped rather than
                // throwing.
                if (idx >= 0 && idx < counts.Length)
                {
                    counts[idx] = Convert.ToInt32(row["GroupCount"]);
                }
            }

            return counts;
        }

        public static void SaveGroupCounts(int[] counts)
        {
            AccessDb.RunInTransaction((conn, tx) =>
            {
                AccessDb.Execute(conn, tx, "DELETE FROM GroupCounts");
                // The caller must pass at least four entries, because every slot 0 to 3 is written
                // even when its count is zero.
                for (int i = 0; i < 4; i++)
                {
                    AccessDb.Execute(conn, tx,
                        "INSERT INTO GroupCounts (LevelIndex, GroupCount) VALUES (?, ?)",
                        AccessDb.P("@l", i), AccessDb.P("@c", counts[i]));
                }
            });
            // These two calls only run after RunInTransaction returns, so a failed write neither
            // notifies listeners nor updates the cache.
            AccessDb.NotifyDataChanged();
            DataCache.SetGroupCounts(counts);
        }

        public static int TotalGroups(int[] counts) => counts.Sum();

        public static List<SchoolGroup> BuildGroups(int[] counts)
        {
            var list = new List<SchoolGroup>();
            // Groups come out ordered by level, then by number from 1 to the level's count. For
            // example, counts {2,0,1,0} give (0,1), (0,2), (2,1).
            for (int i = 0; i < 4; i++)
            {
                for (int g = 1; g <= counts[i]; g++)
                {
                    list.Add(new SchoolGroup
                    {
                        LevelIndex = i,
                        GroupNum = g,
                        Code = SchoolConstants.GroupCode(i, g)
                    });
                }
            }

            return list;
        }

        // ------------------------------------------------------------------
        // عدادات المعلمين يدويًا حسب الكفاءة
        // ------------------------------------------------------------------
        public static int[] LoadTeacherCounts()
        {
            if (DataCache.TryGetTeacherCounts(out var cached))
            {
                return cached;
            }

            var loaded = LoadTeacherCountsUncached();
            DataCache.SetTeacherCounts(loaded);
            return loaded;
        }

        internal static int[] LoadTeacherCountsUncached()
        {
            // The array is sized to SubjectCount, so any index that has no row loads as zero.
            var counts = new int[SchoolConstants.SubjectCount];
            foreach (DataRow row in AccessDb.Query(
                "SELECT SubjectIndex, TeacherCount FROM TeacherCounts").Rows)
            {
                int idx = Convert.ToInt32(row["SubjectIndex"]);
                if (idx >= 0 && idx < counts.Length)
                {
                    counts[idx] = Convert.ToInt32(row["TeacherCount"]);
                }
            }

            // Folding after the read moves any counts stored at index 8 or 10 into index 7.
            // Callers therefore always see zeros at 8 and 10.
            NormalizeSocialTeacherCounts(counts);
            return counts;
        }

        public static void SaveTeacherCounts(int[] counts)
        {
            // Normalizing a clone leaves the caller's array unchanged, and the normalized clone is
            // what gets saved and cached.
            var normalized = (int[])counts.Clone();
            NormalizeSocialTeacherCounts(normalized);
            AccessDb.RunInTransaction((conn, tx) =>
            {
                AccessDb.Execute(conn, tx, "DELETE FROM TeacherCounts");
                for (int i = 0; i < SchoolConstants.SubjectCount; i++)
                {
                    // Subjects hidden from the teacher-count screen get no row, so they load back
                    // as zero.
                    if (!SchoolConstants.SubjectShowsInTeacherCounts(i))
                    {
                        continue;
                    }

                    AccessDb.Execute(conn, tx,
                        "INSERT INTO TeacherCounts (SubjectIndex, TeacherCount) VALUES (?, ?)",
                        AccessDb.P("@s", i), AccessDb.P("@c", normalized[i]));
                }
            });
            AccessDb.NotifyDataChanged();
            DataCache.SetTeacherCounts(normalized);
        }

        /// <summary>
        /// دمج دراسات كويتية + كويت الاستقلال + التاريخ والجغرافيا في عدد واحد (يُخزَّن في Social).
        /// </summary>
        public static void NormalizeSocialTeacherCounts(int[] counts)
        {
            // Example: counts of 2, 1 and 3 at indices 7, 8 and 10 become 6, 0 and 0. The method
            // changes the array in place and needs at least eleven entries.
            int social = counts[7] + counts[8] + counts[10];
            counts[7] = social;
            counts[8] = 0;
            counts[10] = 0;
        }

        public static void MarkSocialStudiesSubjects(bool[] flags)
        {
            // The rule works in one direction only. A flag at 7 sets 8 and 10, but a flag at 8 or
            // 10 alone leaves 7 unset.
            if (flags[7])
            {
                flags[8] = true;
                flags[10] = true;
            }
        }

        public static string SubjectFlagsToString(bool[] flags)
        {
            var parts = new List<string>();
            // Codes are written in index order, joined by bare commas. An array with no flags set
            // yields an empty string.
            for (int i = 0; i < flags.Length; i++)
            {
                if (flags[i])
                {
                    parts.Add(SchoolConstants.SubjectCodes[i]);
                }
            }

            return string.Join(",", parts);
        }

        public static void SubjectFlagsFromString(string s, bool[] flags)
        {
            // All flags are cleared first, so an empty or blank string leaves the teacher with no
            // subjects.
            for (int i = 0; i < flags.Length; i++)
            {
                flags[i] = false;
            }

            if (string.IsNullOrWhiteSpace(s))
            {
                return;
            }

            foreach (string part in s.Split(','))
            {
                // Each part is trimmed, so "A, B" parses the same as "A,B". Unknown codes return a
                // negative index and are ignored.
                int idx = SchoolConstants.SubjectIndexByCode(part.Trim());
                if (idx >= 0)
                {
                    flags[idx] = true;
                }
            }

            // Expanding after parsing means a stored flag at 7 always brings back flags 8 and 10
            // on load.
            MarkSocialStudiesSubjects(flags);
        }

        public static List<Teacher> LoadTeachers()
        {
            if (DataCache.TryGetTeachers(out var cached))
            {
                return cached;
            }

            var loaded = LoadTeachersUncached();
            DataCache.SetTeachers(loaded);
            return loaded;
        }

        internal static List<Teacher> LoadTeachersUncached()
        {
            var list = new List<Teacher>();
            DataTable dt = AccessDb.Query(
                "SELECT Id, Name, Email, Phone, Subjects FROM Teachers ORDER BY Id");

            foreach (DataRow row in dt.Rows)
            {
                var t = new Teacher
                {
                    Id = Convert.ToInt32(row["Id"]),
                    Name = Convert.ToString(row["Name"]) ?? string.Empty,
                    Email = Convert.ToString(row["Email"]) ?? string.Empty,
                    Phone = Convert.ToString(row["Phone"]) ?? string.Empty
                };
                // Subjects come only from the comma-separated Subjects column, not from the
                // TeacherSubjects table.
                SubjectFlagsFromString(Convert.ToString(row["Subjects"]) ?? string.Empty, t.Subjects);
                list.Add(t);
            }

            // Rows with a zero or negative Id get fresh Ids in memory only. Those Ids reach the
            // database on the next SaveTeachers.
            EnsureTeacherIds(list);
            return list;
        }

        public static void SaveTeachers(List<Teacher> teachers)
        {
            // Assigning Ids before the transaction ensures no zero or negative Id is written to
            // either table.
            EnsureTeacherIds(teachers);

            AccessDb.RunInTransaction((conn, tx) =>
            {
                AccessDb.Execute(conn, tx, "DELETE FROM Teachers");
                // A failure here is swallowed, so the Teachers table is still rewritten.
                try { AccessDb.Execute(conn, tx, "DELETE FROM TeacherSubjects"); } catch { }

                foreach (var t in teachers)
                {
                    AccessDb.Execute(conn, tx,
                        "INSERT INTO Teachers (Id, Name, Email, Phone, Subjects) VALUES (?, ?, ?, ?, ?)",
                        AccessDb.P("@id", t.Id),
                        AccessDb.P("@n", t.Name ?? ""),
                        AccessDb.P("@e", t.Email ?? ""),
                        AccessDb.P("@p", t.Phone ?? ""),
                        AccessDb.P("@s", SubjectFlagsToString(t.Subjects)));

                    // TeacherSubjects gets one row per set flag, holding the subject index. The
                    // Teachers row holds the same flags as codes.
                    if (t.Subjects != null)
                    {
                        for (int i = 0; i < t.Subjects.Length; i++)
                        {
                            if (!t.Subjects[i])
                            {
                                continue;
                            }

                            try
                            {
                                AccessDb.Execute(conn, tx,
                                    "INSERT INTO TeacherSubjects (TeacherId, SubjectId) VALUES (?, ?)",
                                    AccessDb.P("@t", t.Id), AccessDb.P("@s", i));
                            }
                            catch
                            {
                                // A failed insert stops the remaining subject rows for this
                                // teacher only. The loop still moves on to the next teacher.
                                break;
                            }
                        }
                    }
                }
            });
            AccessDb.NotifyDataChanged();
            DataCache.SetTeachers(teachers);
        }

        /// <summary>
        /// Each non-positive Id gets one more than the highest Id seen earlier in list order,
        /// skipping any Id used elsewhere in the list. For example, Ids 0, 5, 0 become 1, 5, 6.
        /// </summary>
        public static void EnsureTeacherIds(List<Teacher> teachers)
        {
            // Positive Ids that appear twice are left as they are; only non-positive Ids are
            // replaced. Example: Ids 0, 0, 2 become 1, 3, 2, because 2 is already used when the
            // second Id is assigned.
            var used = new HashSet<int>(teachers.Where(x => x.Id > 0).Select(x => x.Id));
            int next = 1;
            foreach (var t in teachers)
            {
                if (t.Id <= 0)
                {
                    while (used.Contains(next))
                    {
                        next++;
                    }

                    t.Id = next++;
                }
                else if (t.Id >= next)
                {
                    // Raising next past each positive Id keeps new Ids above every Id already
                    // passed in list order.
                    next = t.Id + 1;
                }
            }
        }

        /// <summary>
        /// ينشئ قائمة المعلمين من عدادات الكفاءة، مع الحفاظ على المعرّف والبريد والهاتف والكفاءات الأخرى.
        /// </summary>
        public static void CreateTeachersFromCounts(int[] counts, List<Teacher> existing, out List<Teacher> result)
        {
            var normalized = (int[])counts.Clone();
            NormalizeSocialTeacherCounts(normalized);
            var existingList = existing ?? new List<Teacher>();
            // New Ids start one above the largest existing Id. EnsureTeacherIds at the end repairs
            // any that come out non-positive.
            int nextId = existingList.Count == 0 ? 1 : existingList.Max(t => t.Id) + 1;
            result = new List<Teacher>();

            for (int subject = 0; subject < SchoolConstants.SubjectCount; subject++)
            {
                if (!SchoolConstants.SubjectShowsInTeacherCounts(subject))
                {
                    continue;
                }

                // After normalization, index 7 carries the totals of 7, 8 and 10. Example: counts
                // 1, 2, 0 at those indices give three teachers for subject 7.
                int n = normalized[subject];
                for (int k = 1; k <= n; k++)
                {
                    string displayName = SchoolConstants.TeacherCountDisplayName(subject) + " " + k;
                    // Matching is by the generated name "<display name> k", trimmed and
                    // case-insensitive. A match keeps its Id, email, phone and extra subjects.
                    Teacher found = FindTeacherByName(existingList, displayName);
                    if (found == null && subject == 7)
                    {
                        // For index 7, two other name prefixes are also tried with the same number
                        // k, so teachers saved under those names still match.
                        found = FindTeacherByName(existingList, "التاريخ والجغرافيا " + k)
                            ?? FindTeacherByName(existingList, SchoolConstants.SubjectNames[7] + " " + k);
                    }

                    var teacher = new Teacher
                    {
                        Id = found?.Id ?? nextId++,
                        Name = displayName,
                        Email = found != null ? found.Email : string.Empty,
                        Phone = found != null ? found.Phone : string.Empty,
                        Subjects = new bool[SchoolConstants.SubjectCount]
                    };

                    if (subject == 7)
                    {
                        teacher.Subjects[7] = true;
                        MarkSocialStudiesSubjects(teacher.Subjects);
                    }
                    else
                    {
                        teacher.Subjects[subject] = true;
                    }
                    // The found teacher's flags are merged in by OR, so other subjects it had are
                    // kept alongside the one being generated.
                    if (found?.Subjects != null)
                    {
                        for (int s = 0; s < SchoolConstants.SubjectCount; s++)
                        {
                            if (found.Subjects[s])
                            {
                                teacher.Subjects[s] = true;
                            }
                        }

                        if (subject == 7)
                        {
                            teacher.Subjects[7] = true;
                            MarkSocialStudiesSubjects(teacher.Subjects);
                        }
                        else
                        {
                            teacher.Subjects[subject] = true;
                        }
                    }

                    // Only generated teachers end up in the result. Existing teachers whose names
                    // match no generated name are not carried over.
                    result.Add(teacher);
                }
            }

            EnsureTeacherIds(result);
        }

        private static Teacher FindTeacherByName(IList<Teacher> teachers, string name)
        {
            if (teachers == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // Returns the first match by list order, so if two teachers share a name, only the
            // first one's data is reused.
            return teachers.FirstOrDefault(t =>
                string.Equals((t.Name ?? string.Empty).Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // ------------------------------------------------------------------
        // توزيع المعلمين على الشعب
        // ------------------------------------------------------------------
        public static List<Assignment> LoadAssignments()
        {
            if (DataCache.TryGetAssignments(out var cached))
            {
                return cached;
            }

            var loaded = LoadAssignmentsUncached();
            DataCache.SetAssignments(loaded);
            return loaded;
        }

        internal static List<Assignment> LoadAssignmentsUncached()
        {
            var list = new List<Assignment>();
            DataTable dt = AccessDb.Query(
                "SELECT TeacherId, LevelIndex, GroupNum, SubjectIndex FROM Assignments");

            foreach (DataRow row in dt.Rows)
            {
                list.Add(new Assignment
                {
                    TeacherId = Convert.ToInt32(row["TeacherId"]),
                    LevelIndex = Convert.ToInt32(row["LevelIndex"]),
                    GroupNum = Convert.ToInt32(row["GroupNum"]),
                    SubjectIndex = Convert.ToInt32(row["SubjectIndex"])
                });
            }

            return list;
        }

        public static void SaveAssignments(List<Assignment> items)
        {
            AccessDb.RunInTransaction((conn, tx) =>
            {
                // Passing null clears the table, and the cache then holds an empty list.
                AccessDb.Execute(conn, tx, "DELETE FROM Assignments");
                if (items == null)
                {
                    // This return exits only the lambda, so the notify and cache update below
                    // still run.
                    return;
                }

                foreach (var a in items)
                {
                    AccessDb.Execute(conn, tx,
                        "INSERT INTO Assignments (TeacherId, LevelIndex, GroupNum, SubjectIndex) VALUES (?, ?, ?, ?)",
                        AccessDb.P("@t", a.TeacherId),
                        AccessDb.P("@l", a.LevelIndex),
                        AccessDb.P("@g", a.GroupNum),
                        AccessDb.P("@s", a.SubjectIndex));
                }
            });
            AccessDb.NotifyDataChanged();
            DataCache.SetAssignments(items ?? new List<Assignment>());
        }

        public static int FindAssignment(List<Assignment> items, int level, int group, int subject)
        {
            // Returns the index of the first match, or -1 when the slot has no assignment.
            return items.FindIndex(a => a.LevelIndex == level && a.GroupNum == group && a.SubjectIndex == subject);
        }

        public static int GetAssignmentTeacherId(List<Assignment> items, int level, int group, int subject)
        {
            int idx = FindAssignment(items, level, group, subject);
            // Zero stands for an unassigned slot, which matches SetAssignment treating any Id of
            // zero or less as a clear.
            return idx < 0 ? 0 : items[idx].TeacherId;
        }

        public static void SetAssignment(List<Assignment> items, int level, int group, int subject, int teacherId)
        {
            int idx = FindAssignment(items, level, group, subject);
            // An Id of zero or less removes the slot's assignment instead of storing it.
            if (teacherId <= 0)
            {
                if (idx >= 0)
                {
                    items.RemoveAt(idx);
                }

                return;
            }

            if (idx >= 0)
            {
                // Reassigning changes the existing object in place, so at most one row per level,
                // group and subject is kept.
                items[idx].TeacherId = teacherId;
            }
            else
            {
                items.Add(new Assignment
                {
                    TeacherId = teacherId,
                    LevelIndex = level,
                    GroupNum = group,
                    SubjectIndex = subject
                });
            }
        }

        /// <summary>
        /// يزامن تعيين المعلم مع قائمة الشعب المحددة. عند levelFilter &gt;= 0 يُحدَّث المرحلة المحددة فقط دون المساس بباقي المراحل.
        /// </summary>
        public static void SyncAssignmentsForTeacher(
            List<Assignment> items,
            int teacherId,
            IList<Assignment> selected,
            int levelFilter = -1)
        {
            if (teacherId <= 0)
            {
                return;
            }

            // This keeps every other teacher's assignments, plus this teacher's assignments
            // outside the filtered level. Example: with levelFilter 0, the teacher's level-1 rows
            // survive while the level-0 rows are dropped and rebuilt from selected.
            var updated = items
                .Where(a => a.TeacherId != teacherId ||
                    (levelFilter >= 0 && a.LevelIndex != levelFilter))
                .ToList();

            foreach (var a in selected)
            {
                if (a == null || levelFilter >= 0 && a.LevelIndex != levelFilter)
                {
                    continue;
                }

                // A selected slot already held by another teacher is taken over by changing that
                // object's TeacherId, not by adding a second row.
                int existing = FindAssignment(updated, a.LevelIndex, a.GroupNum, a.SubjectIndex);
                if (existing >= 0)
                {
                    updated[existing].TeacherId = teacherId;
                }
                else
                {
                    updated.Add(new Assignment
                    {
                        TeacherId = teacherId,
                        LevelIndex = a.LevelIndex,
                        GroupNum = a.GroupNum,
                        SubjectIndex = a.SubjectIndex
                    });
                }
            }

            // Replacing the contents in place lets callers holding the same list reference see the
            // result.
            items.Clear();
            items.AddRange(updated);
        }

        public static string TeacherNameById(List<Teacher> teachers, int id)
        {
            var t = teachers.FirstOrDefault(x => x.Id == id);
            // A missing Id and a blank name both display as "—".
            return t == null || string.IsNullOrWhiteSpace(t.Name) ? "—" : t.Name;
        }
    }
}
