/*
 * Assigns one teacher per group for each subject, keeping hours even and aiming for each teacher
 * to cover two levels. Each subject becomes a list of Slot units, one per group whose level has
 * the subject active. Capable teachers become TeacherLoad buckets, and AssignBalanced fills them
 * greedily, repairs level counts, then runs a randomized hour balancer before writing results
 * through SchoolDataService.SetAssignment. AutoAssign rebuilds every subject from an empty list
 * and carries hours across subjects in a shared dictionary. AutoAssignSubject redoes one subject
 * and derives that dictionary from the assignments left in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zensalix.Models;

namespace Zensalix.Services
{
    /// <summary>
    /// الإسناد الآلي المتوازن: لكل فوج أستاذ لكل مادة.
    /// يسعى إلى أن يدرّس كل أستاذ مستويين بالضبط، مع توزيع الساعات بالتساوي.
    /// </summary>
    public static class AssignmentAutoService
    {
        /// <summary>
        /// Cap on levels per teacher. RepairExcessLevels enforces it, the notes report breaches,
        /// and it bounds the level target in BalanceHours.
        /// </summary>
        private const int MaxLevelsPerTeacher = 2;

        /// <summary>
        /// Counters and notes for one run. AssignedGroupSubjects counts written (group, part)
        /// pairs, so one slot of subject 7 can add up to three.
        /// </summary>
        public sealed class Result
        {
            public int AssignedGroupSubjects { get; set; }
            public int SubjectsProcessed { get; set; }
            public int SubjectsSkippedNoTeachers { get; set; }
            public List<string> Notes { get; } = new List<string>();

            public string Message()
            {
                var sb = new StringBuilder();
                sb.Append("تم الإسناد الآلي: ").Append(AssignedGroupSubjects).Append(" إسناد")
                    .Append(" عبر ").Append(SubjectsProcessed).Append(" مادة.");
                if (SubjectsSkippedNoTeachers > 0)
                    sb.Append("\nمواد بلا أساتذة: ").Append(SubjectsSkippedNoTeachers).Append(".");
                // Only the first eight notes are shown. Any further notes stay in Notes.
                foreach (var n in Notes.Take(8))
                    sb.Append("\n• ").Append(n);
                return sb.ToString();
            }
        }

        public static Result AutoAssign(
            List<Assignment> assignments,
            IList<Teacher> teachers,
            IList<SchoolGroup> groups,
            CurriculumEntry[,] curriculum)
        {
            var result = new Result();
            // A null target list means nothing is written. Null teacher or group lists act as
            // empty, so subjects are skipped or reported instead of failing.
            if (assignments == null) return result;
            if (teachers == null) teachers = new List<Teacher>();
            if (groups == null) groups = new List<SchoolGroup>();

            // Discards every existing assignment, so the table is rebuilt from scratch and
            // globalHours starts empty.
            assignments.Clear();

            // الساعات المتراكمة لكل أستاذ عبر المواد المعالجة.
            var globalHours = new Dictionary<int, int>();

            // ترتيب المواد: تُستبعد 8 و9 و10 و11 من الحلقة، وتُعالج 11 في الأخير.
            var order = new List<int>();
            // Subjects 8 and 10 are written as parts of 7, and 9 is folded into subject 0's slots,
            // so none of them gets its own pass. Subject 11 is appended so it runs after the
            // others and can see their accumulated hours.
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                if (i == 8 || i == 10) continue;
                if (i == 9 || i == 11) continue;
                order.Add(i);
            }
            order.Add(11);

            foreach (int subject in order)
            {
                var slots = BuildSlots(groups, curriculum, subject);
                // Slots built for 9 keep Subject = 9. They share subject 0's teacher pool but are
                // written under index 9.
                if (subject == 0) slots.AddRange(BuildSlots(groups, curriculum, 9));
                if (slots.Count == 0) continue;

                // Ordering by Id makes later tie-breaks resolve the same way on every run with the
                // same data.
                var pool = teachers
                    .Where(t => TeacherTeaches(t, subject) || (subject == 0 && TeacherTeaches(t, 9)))
                    .OrderBy(t => t.Id).ToList();

                if (pool.Count == 0)
                {
                    result.SubjectsSkippedNoTeachers++;
                    result.Notes.Add("لا أساتذة لـ «" + SubjectLabel(subject) + "» (" + slots.Count + " فوج).");
                    continue;
                }

                result.SubjectsProcessed++;

                // المادة الأخيرة تحتسب حمولة الأساتذة المتراكمة من المواد السابقة.
                bool useExistingLoad = subject == 11;

                // Only subject 11 starts teachers at their accumulated hours. Other subjects
                // balance from zero, so their evenness is per subject only.
                var loads = pool.Select(t => new TeacherLoad
                {
                    Id = t.Id,
                    Name = t.Name ?? ("#" + t.Id),
                    BaseHours = useExistingLoad ? GetHours(globalHours, t.Id) : 0
                }).ToList();

                // Writes this subject's assignments and adds each slot's hours into globalHours
                // for the subjects that follow.
                AssignBalanced(assignments, curriculum, slots, loads, result, globalHours);

                var overloaded = loads.Where(l => l.Levels.Count > MaxLevelsPerTeacher).ToList();
                if (overloaded.Count > 0)
                    result.Notes.Add(SubjectLabel(subject) + ": تجاوز مستويين بسبب نقص الأساتذة (" +
                        string.Join("، ", overloaded.Select(n => n.Name + ":" + n.Levels.Count)) + ").");

                // Teachers that still have groups at a single level after RepairSingleLevel.
                // AutoAssignSubject does not report this case.
                var singleOnly = loads.Where(l => l.Groups > 0 && l.Levels.Count < 2).ToList();
                if (singleOnly.Count > 0)
                    result.Notes.Add(SubjectLabel(subject) + ": أستاذ بمستوى واحد فقط بسبب قلة الأفواج (" +
                        string.Join("، ", singleOnly.Select(n => n.Name)) + ").");
            }

            return result;
        }

        /// <summary>
        /// إسناد متوازن لمادة واحدة، دون تغيير المواد الأخرى.
        /// </summary>
        public static Result AutoAssignSubject(
            List<Assignment> assignments,
            IList<Teacher> teachers,
            IList<SchoolGroup> groups,
            CurriculumEntry[,] curriculum,
            int subject)
        {
            var result = new Result();
            if (assignments == null) return result;
            if (teachers == null) teachers = new List<Teacher>();
            if (groups == null) groups = new List<SchoolGroup>();
            // An out-of-range index returns an empty Result with nothing changed.
            if (subject < 0 || subject >= SchoolConstants.SubjectCount) return result;

            // اختيار أحد أجزاء الاجتماعيات يُحوَّل إلى المادة بكامل أجزائها.
            if (subject == 8 || subject == 10) subject = 7;

            // Runs after the redirect to 7, so all three parts are cleared. Clearing before
            // HoursByTeacher also means the load map counts only other subjects, not the one being
            // redone.
            ClearSubjectAssignments(assignments, subject);

            var slots = BuildSlots(groups, curriculum, subject);
            if (subject == 0) slots.AddRange(BuildSlots(groups, curriculum, 9));
            if (slots.Count == 0)
            {
                result.Notes.Add("لا أفواج تحتاج «" + SubjectLabel(subject) + "».");
                return result;
            }

            var pool = teachers
                .Where(t => TeacherTeaches(t, subject) || (subject == 0 && TeacherTeaches(t, 9)))
                .OrderBy(t => t.Id).ToList();
            if (pool.Count == 0)
            {
                result.SubjectsSkippedNoTeachers = 1;
                result.Notes.Add("لا أساتذة لـ «" + SubjectLabel(subject) + "» (" + slots.Count + " فوج).");
                return result;
            }

            result.SubjectsProcessed = 1;

            // الأحمال من الإسنادات الحالية للمواد الأخرى.
            var globalHours = HoursByTeacher(assignments, curriculum);
            bool useExistingLoad = subject == 11;

            var loads = pool.Select(t => new TeacherLoad
            {
                Id = t.Id,
                Name = t.Name ?? ("#" + t.Id),
                BaseHours = useExistingLoad ? GetHours(globalHours, t.Id) : 0
            }).ToList();

            AssignBalanced(assignments, curriculum, slots, loads, result, globalHours);

            var overloaded = loads.Where(l => l.Levels.Count > MaxLevelsPerTeacher).ToList();
            if (overloaded.Count > 0)
                result.Notes.Add(SubjectLabel(subject) + ": تجاوز مستويين بسبب نقص الأساتذة (" +
                    string.Join("، ", overloaded.Select(n => n.Name + ":" + n.Levels.Count)) + ").");

            return result;
        }

        private static void ClearSubjectAssignments(List<Assignment> assignments, int subject)
        {
            // يحذف إسنادات المادة المختارة وأجزائها فقط (لا المواد الأخرى).
            var remove = new HashSet<int>(SubjectParts(subject));
            // Subject 0 also owns the slots of 9, so those assignments are cleared with it to
            // match the slots rebuilt afterwards.
            if (subject == 0) remove.Add(9);
            assignments.RemoveAll(a => remove.Contains(a.SubjectIndex));
        }

        /// <summary>
        /// Works on in-memory TeacherLoad buckets and touches assignments only at the end, so the
        /// repair and balancing steps can move slots freely. The caller's loads list keeps the
        /// final ownership, which is what its level checks afterwards inspect.
        /// </summary>
        private static void AssignBalanced(
            List<Assignment> assignments,
            CurriculumEntry[,] curriculum,
            List<Slot> slots,
            List<TeacherLoad> loads,
            Result result,
            Dictionary<int, int> globalHours)
        {
            // With no teachers, nothing is written and globalHours is untouched.
            if (loads.Count == 0) return;

            // 1) بذر جشع: أفواج مرتبة بحسب الثقل، كل فوج لأستاذ بحمولة أصغر.
            foreach (var slot in slots.OrderByDescending(s => s.Hours).ThenBy(s => s.Level).ThenBy(s => s.GroupNum))
            {
                // Heaviest slots go first to the currently lightest teacher. For example, slots of
                // 5, 5 and 3 hours with teachers 1 and 2 at zero: the first 5 goes to 1, the
                // second 5 to 2, and the 3 to 1 on the tie, giving 8 and 5.
                var best = loads.OrderBy(l => l.Hours).ThenBy(l => l.Id).First();
                best.OwnedSlots.Add(slot);
            }

            // 2) تحسين محلّي في الذاكرة: التبادل/النقل يقلّل الانحراف مع بقاء الحدود.
            if (loads.Count > 1)
            {
                // The order matters: cap levels first, then give single-level teachers a second
                // level, then even out hours under a penalty for teachers whose level count
                // differs from the target.
                RepairExcessLevels(loads);
                RepairSingleLevel(loads);
                BalanceHours(loads);
            }

            // 3) كتابة الإسنادات النهائية في كل أجزاء المادة النشطة.
            foreach (var load in loads)
                foreach (var slot in load.OwnedSlots.OrderBy(s => s.Level).ThenBy(s => s.GroupNum))
                {
                    ApplyAssignment(assignments, curriculum, slot.Level, slot.GroupNum, slot.Subject, load.Id);
                    // Counts only the parts active at the slot's level, matching what
                    // ApplyAssignment actually wrote.
                    result.AssignedGroupSubjects += SubjectParts(slot.Subject).Count(s2 => IsActive(curriculum, slot.Level, s2));
                    int prior;
                    // A missing key leaves prior at zero, so a teacher's first slot starts the
                    // total.
                    globalHours.TryGetValue(load.Id, out prior);
                    globalHours[load.Id] = prior + slot.Hours;
                }
        }

        /// <summary>
        /// Moves whole levels away from teachers above the cap until none remain or a pass changes
        /// nothing. The number of passes is bounded at 3000.
        /// </summary>
        private static void RepairExcessLevels(List<TeacherLoad> loads)
        {
            int guard = 0;
            while (guard++ < 3000)
            {
                var offenders = loads.Where(l => l.Levels.Count > MaxLevelsPerTeacher).ToList();
                if (offenders.Count == 0) break;

                bool changed = false;
                foreach (var offender in offenders)
                {
                    // A move earlier in the same pass may already have brought this teacher down
                    // to the cap, so the count is checked again.
                    if (offender.Levels.Count <= MaxLevelsPerTeacher) continue;

                    // أصغر مستوى في حمولة المعتدي ننقله دفعة واحدة.
                    int levelToMove = offender.OwnedSlots
                        .GroupBy(s => s.Level)
                        .OrderBy(g => g.Sum(s => s.Hours))
                        .First().Key;

                    // Takes every slot of the lightest level, so that level is not split and the
                    // offender loses exactly one level. For example, levels worth 6, 4 and 9 hours
                    // give up the 4-hour one.
                    var moving = offender.OwnedSlots.Where(s => s.Level == levelToMove).ToList();

                    // المتقبّل: من يملك هذا المستوى أصلاً وأقلّ ساعات، ثم أخفّ أستاذ.
                    var target = loads
                        .Where(l => l != offender && l.Levels.Contains(levelToMove))
                        .OrderBy(l => l.Hours).FirstOrDefault();
                    // If no other teacher has that level, the one with the fewest levels and then
                    // the fewest hours takes it. This can push that teacher over the cap for a
                    // later pass.
                    if (target == null)
                        target = loads.Where(l => l != offender).OrderBy(l => l.Levels.Count).ThenBy(l => l.Hours).FirstOrDefault();

                    // The target is null only when the offender is the only load. AssignBalanced
                    // calls this with two or more loads.
                    if (target == null) continue;

                    foreach (var slot in moving)
                    {
                        offender.OwnedSlots.Remove(slot);
                        target.OwnedSlots.Add(slot);
                    }
                    changed = true;
                }

                if (!changed) break;
            }
        }

        /// <summary>
        /// Gives each teacher that has groups at only one level a slot from another level,
        /// repeating up to 3000 times until no such teacher remains or no donor exists.
        /// </summary>
        private static void RepairSingleLevel(List<TeacherLoad> loads)
        {
            int guard = 0;
            while (guard++ < 3000)
            {
                var offender = loads.FirstOrDefault(l => l.Groups > 0 && l.Levels.Count < 2);
                if (offender == null) break;

                // An offender has at least one group, so this is its single level. The value -1 is
                // only a fallback.
                int myLevel = offender.Levels.Count > 0 ? offender.Levels.First() : -1;

                Slot bestMove = null;
                TeacherLoad donor = null;

                // The donor must keep at least two slots at the level it gives from, so it loses
                // no level. The lightest such slot overall wins, and the earlier teacher in loads
                // keeps a tie.
                foreach (var candidate in loads.Where(l => l != offender))
                {
                    var byLevel = candidate.OwnedSlots
                        .Where(s => s.Level != myLevel)
                        .GroupBy(s => s.Level);

                    foreach (var og in byLevel)
                    {
                        if (og.Count() <= 1) continue; // لا نفكّ ما تبقّى فوجاً واحداً.
                        var lightest = og.OrderBy(s => s.Hours).First();
                        if (bestMove == null || lightest.Hours < bestMove.Hours)
                        {
                            bestMove = lightest;
                            donor = candidate;
                        }
                    }
                }

                // No teacher can spare a slot from another level, so the remaining single-level
                // teacher stays as it is.
                if (donor == null) break;

                donor.OwnedSlots.Remove(bestMove);
                offender.OwnedSlots.Add(bestMove);
            }
        }

        /// <summary>
        /// Simulated annealing over random slot moves and swaps. It minimizes the squared deviation
        /// of each teacher's hours from the mean plus a large penalty on level counts, and keeps
        /// the best state seen.
        /// </summary>
        private static void BalanceHours(List<TeacherLoad> loads)
        {
            int n = loads.Count;
            if (n <= 1) return;

            int totalHours = loads.Sum(l => l.Hours);
            double target = (double)totalHours / n;
            // Target level count: 2, or 1 when every slot of the subject is at one level.
            int wantLevels = Math.Min(MaxLevelsPerTeacher, loads.SelectMany(l => l.OwnedSlots).Select(s => s.Level).Distinct().Count());

            Func<double> cost = () =>
            {
                double c = 0;
                foreach (var l in loads)
                {
                    double d = l.Hours - target;
                    c += d * d;
                    // Each teacher with groups but not exactly two levels (or fewer when the subject
                    // spans fewer levels) adds 1,000,000. This outweighs any hour imbalance.
                    if (l.Groups > 0 && l.Levels.Count != wantLevels)
                        c += 1000000.0;
                }
                return c;
            };

            const int iterations = 200000;
            // A fixed seed makes the search repeat exactly for the same input.
            var rnd = new Random(20260730);
            double curCost = cost();
            double best = curCost;
            // Copies the lists but shares the Slot objects. That is enough because slots are only
            // moved between lists, never altered.
            var bestState = loads.Select(l => new List<Slot>(l.OwnedSlots)).ToList();

            // The starting temperature scales with the initial cost, with a minimum of 50. For
            // example, a start cost of 1,000,000 gives 250,000.
            double t0 = Math.Max(50.0, curCost / 4.0);

            for (int it = 0; it < iterations; it++)
            {
                // A best cost of zero means equal hours and no level penalties, so no move could
                // improve it.
                if (best < 1e-6) break;

                // Geometric cooling from t0 toward t0 × 0.0001. With t0 = 100, halfway through the
                // temperature is 100 × 0.01 = 1.
                double temp = t0 * Math.Pow(0.0001, it / (double)iterations);

                int a = rnd.Next(n);
                int b = rnd.Next(n);
                if (a == b) continue;
                var la = loads[a];
                var lb = loads[b];

                // Swaps when both teachers have slots and a coin flip agrees. Otherwise it moves
                // one slot from a to b, which can empty a or fill an empty b.
                bool doSwap = la.OwnedSlots.Count > 0 && lb.OwnedSlots.Count > 0 && rnd.Next(2) == 1;
                if (!doSwap && la.OwnedSlots.Count == 0) continue;

                Slot sa = null, sb = null;

                if (doSwap)
                {
                    sa = la.OwnedSlots[rnd.Next(la.OwnedSlots.Count)];
                    sb = lb.OwnedSlots[rnd.Next(lb.OwnedSlots.Count)];
                    if (sa == sb) continue;
                    la.OwnedSlots.Remove(sa); lb.OwnedSlots.Remove(sb);
                    la.OwnedSlots.Add(sb); lb.OwnedSlots.Add(sa);
                }
                else
                {
                    sa = la.OwnedSlots[rnd.Next(la.OwnedSlots.Count)];
                    la.OwnedSlots.Remove(sa);
                    lb.OwnedSlots.Add(sa);
                }

                double newCost = cost();
                double delta = newCost - curCost;

                // Improvements are always taken. A worse move is taken with probability
                // e^(−delta/temp); for example, delta 2 at temperature 1 is accepted about 13.5%
                // of the time.
                if (delta <= 0 || rnd.NextDouble() < Math.Exp(-delta / Math.Max(temp, 1e-9)))
                {
                    curCost = newCost;
                    if (newCost < best - 1e-9)
                    {
                        best = newCost;
                        bestState = loads.Select(l => new List<Slot>(l.OwnedSlots)).ToList();
                    }
                }
                else
                {
                    // A rejected move is undone by exchanging the same slots back, so curCost
                    // still matches the current state.
                    if (doSwap)
                    {
                        la.OwnedSlots.Remove(sb); lb.OwnedSlots.Remove(sa);
                        la.OwnedSlots.Add(sa); lb.OwnedSlots.Add(sb);
                    }
                    else
                    {
                        lb.OwnedSlots.Remove(sa);
                        la.OwnedSlots.Add(sa);
                    }
                }
            }

            // استرجاع أفضل حالة محفوظة.
            for (int i = 0; i < loads.Count; i++)
            {
                // Restores the lowest-cost state found, which may be better than the last accepted
                // one.
                loads[i].OwnedSlots.Clear();
                loads[i].OwnedSlots.AddRange(bestState[i]);
            }
        }

        private static int GetHours(Dictionary<int, int> map, int teacherId)
        {
            // A null map or unknown teacher counts as zero hours.
            int h; return map != null && map.TryGetValue(teacherId, out h) ? h : 0;
        }

        /// <summary>ساعات كل أستاذ من الإسنادات الحالية بحسب المنهاج.</summary>
        private static Dictionary<int, int> HoursByTeacher(List<Assignment> assignments, CurriculumEntry[,] curriculum)
        {
            // Sums ScheduleUnits per teacher over active curriculum entries. It skips null
            // assignments, ids of zero or below, and zero-hour entries. For example, assignments
            // worth 3 and 2 units give that teacher 5.
            var map = new Dictionary<int, int>();
            if (assignments == null) return map;
            foreach (var a in assignments)
            {
                if (a == null || a.TeacherId <= 0) continue;
                int hours = 0;
                if (IsActive(curriculum, a.LevelIndex, a.SubjectIndex))
                {
                    var entry = curriculum[a.LevelIndex, a.SubjectIndex];
                    hours = entry == null ? 0 : entry.ScheduleUnits;
                }
                if (hours <= 0) continue;
                int h;
                map.TryGetValue(a.TeacherId, out h);
                map[a.TeacherId] = h + hours;
            }
            return map;
        }

        /// <summary>
        /// وحدات العمل (فوج–مادة) من المنهاج: وحدة لكل فوج يحتاج المادة في مستواه.
        /// </summary>
        private static List<Slot> BuildSlots(IList<SchoolGroup> groups, CurriculumEntry[,] curriculum, int subject)
        {
            var list = new List<Slot>();
            foreach (var g in groups)
            {
                // Null groups are skipped. A group whose level has no active part of the subject,
                // or lies outside the curriculum range, produces no slot.
                if (g == null) continue;
                if (!GroupNeedsSubject(curriculum, g.LevelIndex, subject)) continue;
                list.Add(new Slot
                {
                    Level = g.LevelIndex,
                    GroupNum = g.GroupNum,
                    Hours = SlotHours(curriculum, g.LevelIndex, subject),
                    Subject = subject
                });
            }
            return list;
        }

        private static bool GroupNeedsSubject(CurriculumEntry[,] curriculum, int level, int subject)
        {
            foreach (var s in SubjectParts(subject))
                if (IsActive(curriculum, level, s)) return true;
            return false;
        }

        private static int SlotHours(CurriculumEntry[,] curriculum, int level, int subject)
        {
            // Sums the units of the active parts only. For example, for subject 7 with parts 7, 8
            // and 10 at 2, 1 and 1 units, the slot carries 4 hours.
            int h = 0;
            foreach (var s in SubjectParts(subject))
                if (IsActive(curriculum, level, s)) h += curriculum[level, s]?.ScheduleUnits ?? 0;
            return h;
        }

        private static void ApplyAssignment(List<Assignment> assignments, CurriculumEntry[,] curriculum, int level, int groupNum, int subject, int teacherId)
        {
            // Every active part at that level gets the same teacher for the group. Inactive parts
            // get no entry.
            foreach (var s in SubjectParts(subject))
                if (IsActive(curriculum, level, s))
                    SchoolDataService.SetAssignment(assignments, level, groupNum, s, teacherId);
        }

        /// <summary>الاجتماعيات تُدار بأجزائها الثلاثة معاً، وما سواها جزء واحد.</summary>
        private static int[] SubjectParts(int subject)
        {
            // Subject 7 is managed together with parts 8 and 10. Every other index is a single
            // part.
            if (subject == 7)
                return new[] { 7, 8, 10 };
            return new[] { subject };
        }

        private static bool TeacherTeaches(Teacher teacher, int subject)
        {
            return SchoolConstants.TeacherCanTeach(teacher, subject);
        }

        private static bool IsActive(CurriculumEntry[,] curriculum, int level, int subject)
        {
            // Rejects a null curriculum, out-of-range indices and null entries before reading
            // IsActive, so callers can pass any level or subject.
            return curriculum != null
                && level >= 0 && level < SchoolConstants.LevelCount
                && subject >= 0 && subject < SchoolConstants.SubjectCount
                && curriculum[level, subject] != null
                && curriculum[level, subject].IsActive;
        }

        private static string SubjectLabel(int subject)
        {
            // The grouped subject gets its own label. Indices outside the name table fall back to
            // a generic word.
            if (subject == 7) return "الاجتماعيات";
            if (subject >= 0 && subject < SchoolConstants.SubjectNames.Length) return SchoolConstants.SubjectNames[subject];
            return "مادة";
        }

        /// <summary>
        /// One group's need for one subject. Hours already sums all active parts, and Subject is
        /// the index that was passed to BuildSlots.
        /// </summary>
        private sealed class Slot
        {
            public int Level { get; set; }
            public int GroupNum { get; set; }
            public int Hours { get; set; }
            public int Subject { get; set; }
        }

        /// <summary>
        /// Derived properties are recomputed from OwnedSlots on every read, so moving a slot
        /// immediately changes Hours, Groups and Levels. Levels returns a new set each time, so
        /// editing it changes nothing.
        /// </summary>
        private sealed class TeacherLoad
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public int BaseHours { get; set; }
            public int SubjectHours { get { return OwnedSlots.Sum(s => s.Hours); } }
            public int Hours { get { return BaseHours + SubjectHours; } }
            public int Groups { get { return OwnedSlots.Count; } }
            public HashSet<int> Levels { get { return new HashSet<int>(OwnedSlots.Select(s => s.Level)); } }
            public List<Slot> OwnedSlots { get; } = new List<Slot>();
        }
    }
}
