/*
 * Exercises teacher and assignment rules against a fresh database: saving and editing teachers,
 * cascaded and refused deletes, building teachers from per-subject counts, manual and automatic
 * assignment, and the Excel export. Several operations are refused, with InvalidOperationException
 * or a false result, while a timetable exists; the tests then show the same call succeeding once
 * the timetable is cleared or the input no longer depends on it. Subject index 4 is mathematics,
 * and indices 7, 8 and 10 are treated together as social studies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Services.Access;
using Xunit;

namespace Zensalix.Tests
{
    /// <summary>
    /// Jobs 12 to 18: teachers, teachers from counts, contacts, manual and automatic assignment,
    /// assignment export.
    /// </summary>
    public class TeachersAndAssignmentsTests
    {
        /// <summary>
        /// Makes a teacher who can teach exactly one subject index.
        /// </summary>
        private static Teacher NewTeacher(int id, string name, int subject)
        {
            var t = new Teacher { Id = id, Name = name };
            t.Subjects[subject] = true;
            return t;
        }

        /// <summary>
        /// A single group lesson that names its teacher by name, enough to make a timetable exist.
        /// </summary>
        private static TimetableCell Lesson(string teacher) => new TimetableCell
        {
            Kind = TimetableKind.Group, Name = "1م1", DayName = "الأحد", HourName = "08:00",
            Subject = "الرياضيات", Teacher = teacher
        };

        [Fact]
        public void TeachersAreAddedEditedAndDeletedWithTheirConstraints()
        {
            TestDb.Fresh();
            var teachers = SchoolDataService.LoadTeachers();
            teachers.Add(NewTeacher(1, "أحمد", 4));
            teachers.Add(NewTeacher(2, "سعاد", 0));
            SchoolDataService.SaveTeachers(teachers);
            // Each teacher gets one unavailable hour so the delete can be checked for its cascade.
            TimeConstraintsService.SaveTeacherNA(new List<TeacherTimeSlot>
            {
                new TeacherTimeSlot { TeacherId = 1, DayName = "الأحد", HourName = "08:00" },
                new TeacherTimeSlot { TeacherId = 2, DayName = "الأحد", HourName = "09:00" },
            });

            DataCache.Invalidate();
            teachers = SchoolDataService.LoadTeachers();
            teachers[0].Name = "أحمد بن علي";
            // The edit adds subject 5; after reload, both 4 and 5 are set.
            teachers[0].Subjects[5] = true;
            SchoolDataService.SaveTeachers(teachers);
            DataCache.Invalidate();
            var edited = SchoolDataService.LoadTeachers()[0];
            Assert.Equal("أحمد بن علي", edited.Name);
            Assert.True(edited.Subjects[4] && edited.Subjects[5]);

            // The cascade removes the teacher, their unavailable hours and their subject rows, and
            // leaves the other teacher's data.
            ReferentialIntegrity.DeleteTeacherCascade(1, "أحمد بن علي", SchoolDataService.LoadTeachers(), SchoolDataService.LoadAssignments());
            DataCache.Invalidate();
            Assert.Equal(new[] { "سعاد" }, SchoolDataService.LoadTeachers().Select(t => t.Name));
            Assert.Equal(new[] { 2 }, TimeConstraintsService.LoadTeacherNA().Select(x => x.TeacherId));
            Assert.Equal(0, Convert.ToInt32(AccessDb.Scalar("SELECT COUNT(*) FROM TeacherSubjects WHERE TeacherId=1")));
        }

        [Fact]
        public void TeacherDeleteIsRefusedWhileAssignedOrTimetabledAndARenameFollows()
        {
            TestDb.Fresh();
            SchoolDataService.SaveTeachers(new List<Teacher> { NewTeacher(1, "أحمد", 4), NewTeacher(2, "سعاد", 4) });
            var assignments = new List<Assignment> { new Assignment { TeacherId = 1, LevelIndex = 0, GroupNum = 1, SubjectIndex = 4 } };
            // Refused while an assignment points at the teacher; the reason states the count.
            Assert.False(ReferentialIntegrity.CanDeleteTeacher(1, "أحمد", assignments, out var reason));
            Assert.Contains("1 إسناد", reason);

            TimetableService.Save(new List<TimetableCell> { Lesson("سعاد") });
            // Timetable use is found through the teacher name in the cell, so only the named
            // teacher is reported.
            Assert.True(ReferentialIntegrity.TeacherHasTimetable(2, "سعاد"));
            Assert.False(ReferentialIntegrity.TeacherHasTimetable(1, "أحمد"));
            var teachers = SchoolDataService.LoadTeachers();
            // Deleting a teacher who appears in the timetable throws and leaves the list
            // untouched.
            Assert.Throws<InvalidOperationException>(() =>
                ReferentialIntegrity.DeleteTeacherCascade(2, "سعاد", teachers, new List<Assignment>()));
            Assert.Equal(2, teachers.Count);

            // EditTeacher: the new name is saved, then carried into the timetable.
            teachers[1].Name = "سعاد م.";
            SchoolDataService.SaveTeachers(teachers);
            // RenameTeacher rewrites the name stored in the timetable cells, which find teachers
            // by name.
            ReferentialIntegrity.RenameTeacher(2, "سعاد", "سعاد م.");
            Assert.Equal("سعاد م.", AccessDb.Scalar("SELECT Teacher FROM TimetableCells WHERE Kind=0"));
        }

        [Fact]
        public void DeleteAllTeachersIsRefusedWhileATimetableExists()
        {
            TestDb.Fresh();
            var teachers = new List<Teacher> { NewTeacher(1, "أحمد", 4) };
            var assignments = new List<Assignment> { new Assignment { TeacherId = 1, LevelIndex = 0, GroupNum = 1, SubjectIndex = 4 } };
            SchoolDataService.SaveTeachers(teachers);
            SchoolDataService.SaveAssignments(assignments);
            TimetableService.Save(new List<TimetableCell> { Lesson("أحمد") });

            // With a timetable present, the bulk delete throws and nothing is removed.
            Assert.Throws<InvalidOperationException>(() => ReferentialIntegrity.DeleteAllTeachers(teachers, assignments));
            DataCache.Invalidate();
            Assert.Single(SchoolDataService.LoadTeachers());

            // After the timetable is cleared, the same call removes all teachers and their
            // assignments.
            TimetableService.ClearAll();
            ReferentialIntegrity.DeleteAllTeachers(teachers, assignments);
            DataCache.Invalidate();
            Assert.Empty(SchoolDataService.LoadTeachers());
            Assert.Empty(SchoolDataService.LoadAssignments());
        }

        [Fact]
        public void TeachersAreCreatedFromCountsKeepingMatchedOnes()
        {
            TestDb.Fresh();
            var math1 = NewTeacher(5, "الرياضيات 1", 4);
            // The existing teacher has an email so the test can show that it survives.
            math1.Email = "m1@school.dz";
            SchoolDataService.SaveTeachers(new List<Teacher> { math1 });
            var counts = new int[14];
            counts[4] = 2;
            counts[7] = 1;
            counts[8] = 1; // geography is counted with history

            // CountsButton_Click
            SchoolDataService.CreateTeachersFromCounts(counts, SchoolDataService.LoadTeachers(), out var created);
            SchoolDataService.SaveTeacherCounts(counts);
            SchoolDataService.SaveTeachers(created);
            DataCache.Invalidate();

            var teachers = SchoolDataService.LoadTeachers();
            // Two maths teachers, one kept and one new; the history and geography counts merge
            // into two social-studies teachers.
            Assert.Equal(new[] { "الرياضيات 1", "الرياضيات 2", "الاجتماعيات 1", "الاجتماعيات 2" }, teachers.Select(t => t.Name));
            Assert.Equal(new[] { 5, 6, 7, 8 }, teachers.Select(t => t.Id));
            Assert.Equal("m1@school.dz", teachers[0].Email);
            // Each social-studies teacher covers subjects 7, 8 and 10.
            Assert.True(teachers[3].Subjects[7] && teachers[3].Subjects[8] && teachers[3].Subjects[10]);
            var stored = SchoolDataService.LoadTeacherCounts();
            // The geography count is folded into history when stored: 1 plus 1 gives 2, and index
            // 8 becomes 0.
            Assert.Equal((2, 2, 0), (stored[4], stored[7], stored[8]));
        }

        [Fact]
        public void TeacherContactsAreSaved()
        {
            TestDb.Fresh();
            SchoolDataService.SaveTeachers(new List<Teacher> { NewTeacher(1, "أحمد", 4) });
            DataCache.Invalidate();

            // SaveContacts_Click
            var teachers = SchoolDataService.LoadTeachers();
            teachers[0].Email = "ahmed@school.dz";
            teachers[0].Phone = "0550000000";
            SchoolDataService.SaveTeachers(teachers);
            DataCache.Invalidate();

            var t = SchoolDataService.LoadTeachers().Single();
            Assert.Equal(("ahmed@school.dz", "0550000000"), (t.Email, t.Phone));
            Assert.True(t.Subjects[4]);
        }

        [Fact]
        public void ManualAssignmentsAreSavedForATeacherAndALevel()
        {
            TestDb.Fresh();
            var assignments = SchoolDataService.LoadAssignments();
            // Teacher 1 takes maths for group 1 of levels 0 and 1.
            SchoolDataService.SetAssignment(assignments, 0, 1, 4, 1);
            SchoolDataService.SetAssignment(assignments, 1, 1, 4, 1);
            // Teacher mode with the 2AM filter: 1AM stays, 2AM becomes group 2 only.
            SchoolDataService.SyncAssignmentsForTeacher(assignments, 1,
                new[] { new Assignment { LevelIndex = 1, GroupNum = 2, SubjectIndex = 4 } }, 1);
            SchoolDataService.SaveAssignments(assignments);
            DataCache.Invalidate();

            var back = SchoolDataService.LoadAssignments();
            Assert.Equal(2, back.Count);
            Assert.Equal(1, SchoolDataService.GetAssignmentTeacherId(back, 0, 1, 4));
            // At level 1, group 2 has replaced group 1.
            Assert.Equal(1, SchoolDataService.GetAssignmentTeacherId(back, 1, 2, 4));
        }

        [Fact]
        public void AGroupSubjectHasOneTeacherAndZeroClearsIt()
        {
            TestDb.Fresh();
            var items = new List<Assignment>();
            SchoolDataService.SetAssignment(items, 0, 1, 4, 1);
            // A second teacher for the same group and subject replaces the first rather than
            // adding a row.
            SchoolDataService.SetAssignment(items, 0, 1, 4, 2);
            Assert.Equal(2, items.Single().TeacherId);
            // Without a level filter, syncing teacher 3 takes that group's subject over.
            SchoolDataService.SyncAssignmentsForTeacher(items, 3, new[] { new Assignment { LevelIndex = 0, GroupNum = 1, SubjectIndex = 4 } });
            Assert.Equal(3, items.Single().TeacherId);
            // Teacher id 0 removes the row.
            SchoolDataService.SetAssignment(items, 0, 1, 4, 0);
            Assert.Empty(items);
        }

        [Fact]
        public void AssignmentAndCountChangesAreRefusedWhileATimetableExists()
        {
            TestDb.Fresh();
            var assignments = new List<Assignment> { new Assignment { TeacherId = 1, LevelIndex = 0, GroupNum = 1, SubjectIndex = 4 } };
            // With no timetable, both checks pass.
            Assert.True(ReferentialIntegrity.CanModifyAssignments(out _));
            Assert.True(ReferentialIntegrity.CanApplyTeacherCounts(assignments, out _));

            TimetableService.Save(new List<TimetableCell> { Lesson("أحمد") });
            Assert.False(ReferentialIntegrity.CanModifyAssignments(out var reason));
            Assert.False(string.IsNullOrEmpty(reason));
            // With a timetable, applying counts is refused while assignments exist but allowed
            // when there are none.
            Assert.False(ReferentialIntegrity.CanApplyTeacherCounts(assignments, out _));
            Assert.True(ReferentialIntegrity.CanApplyTeacherCounts(new List<Assignment>(), out _));
        }

        [Fact]
        public void AutomaticAssignmentFillsEveryGroupsHours()
        {
            TestDb.Fresh();
            SchoolDataService.SaveGroupCounts(new[] { 2, 1, 0, 0 });
            // One teacher for each subject shown in the teacher counts.
            var counts = Enumerable.Range(0, 14).Select(s => SchoolConstants.SubjectShowsInTeacherCounts(s) ? 1 : 0).ToArray();
            counts[9] = 0; // Islamic education goes to the Arabic teacher
            SchoolDataService.CreateTeachersFromCounts(counts, new List<Teacher>(), out var teachers);
            SchoolDataService.SaveTeachers(teachers);
            var groups = SchoolDataService.BuildGroups(SchoolDataService.LoadGroupCounts());
            var curriculum = CurriculumService.Load();

            // AutoAssign_Click
            var assignments = SchoolDataService.LoadAssignments();
            // AutoAssign fills the passed list in place and returns a summary of what it did.
            var result = AssignmentAutoService.AutoAssign(assignments, teachers, groups, curriculum);
            SchoolDataService.SaveAssignments(assignments);
            DataCache.Invalidate();

            var back = SchoolDataService.LoadAssignments();
            Assert.Equal(0, result.SubjectsSkippedNoTeachers);
            // For each group, the weekly units of every active subject must be covered by a
            // teacher who can teach it.
            foreach (var g in groups)
            {
                int needed = 0, given = 0;
                for (int s = 0; s < 14; s++)
                {
                    var entry = curriculum[g.LevelIndex, s];
                    if (!entry.IsActive) continue;
                    needed += entry.ScheduleUnits;
                    int id = SchoolDataService.GetAssignmentTeacherId(back, g.LevelIndex, g.GroupNum, s);
                    if (SchoolConstants.TeacherCanTeach(teachers.FirstOrDefault(t => t.Id == id), s))
                        given += entry.ScheduleUnits;
                }
                Assert.Equal(needed, given);
            }

            // Three groups of one level and two Arabic teachers: both teachers get groups.
            SchoolDataService.SaveGroupCounts(new[] { 3, 0, 0, 0 });
            groups = SchoolDataService.BuildGroups(SchoolDataService.LoadGroupCounts());
            // Two Arabic teachers for three groups.
            counts[0] = 2;
            SchoolDataService.CreateTeachersFromCounts(counts, new List<Teacher>(), out teachers);
            AssignmentAutoService.AutoAssign(assignments, teachers, groups, curriculum);
            // Both Arabic teachers receive at least one group.
            Assert.Equal(2, assignments.Where(a => a.SubjectIndex == 0).Select(a => a.TeacherId).Distinct().Count());
        }

        [Fact]
        public void ExcelExportWritesOneRowPerAssignment()
        {
            TestDb.Fresh();
            // With no assignments, the export throws.
            Assert.Throws<InvalidOperationException>(() => AssignmentPrintExportService.ExportExcel(null));
            SchoolDataService.SaveTeachers(new List<Teacher> { NewTeacher(1, "أحمد", 4), NewTeacher(2, "بشير", 0) });
            SchoolDataService.SaveAssignments(new List<Assignment>
            {
                new Assignment { TeacherId = 2, LevelIndex = 1, GroupNum = 2, SubjectIndex = 0 },
                new Assignment { TeacherId = 1, LevelIndex = 0, GroupNum = 1, SubjectIndex = 4 },
            });

            // ExportAssignmentsExcel_Click
            var path = AssignmentPrintExportService.ExportExcel(null);

            using (var wb = new XLWorkbook(path))
            {
                // Skips the header row and joins the first five cells of each data row.
                var rows = wb.Worksheet(1).RowsUsed().Skip(1)
                    .Select(r => string.Join("|", Enumerable.Range(1, 5).Select(c => r.Cell(c).GetString())));
                // Columns are teacher, level, group label, subject and weekly units; the maths
                // group shows 5 and the Arabic group 6.
                Assert.Equal(new[] { "أحمد|السنة الأولى متوسط|1م1|الرياضيات|5", "بشير|السنة الثانية متوسط|2م2|اللغة العربية|6" }, rows);
            }
        }

        [Fact]
        public void SubjectDistributionReplacesOnlyThatSubject()
        {
            TestDb.Fresh();
            var groups = SchoolDataService.BuildGroups(new[] { 2, 0, 0, 0 });
            var curriculum = CurriculumService.Load();
            var teachers = new List<Teacher> { NewTeacher(1, "ت1", 7), NewTeacher(2, "ت2", 4) };
            // Teacher 9 is not in the teacher list; its maths row must survive the social-studies
            // run.
            var assignments = new List<Assignment>
            {
                new Assignment { TeacherId = 9, LevelIndex = 0, GroupNum = 1, SubjectIndex = 8 },
                new Assignment { TeacherId = 9, LevelIndex = 0, GroupNum = 1, SubjectIndex = 4 },
            };

            // Geography stands for the whole of social studies: parts 7, 8 and 10 of both groups.
            var result = AssignmentAutoService.AutoAssignSubject(assignments, teachers, groups, curriculum, 8);
            Assert.Equal(6, result.AssignedGroupSubjects);
            Assert.All(assignments.Where(a => a.SubjectIndex != 4), a => Assert.Equal(1, a.TeacherId));
            // The maths assignment is left untouched.
            Assert.Equal(9, SchoolDataService.GetAssignmentTeacherId(assignments, 0, 1, 4));

            // No teacher for the subject: its assignments are cleared and the subject reported.
            result = AssignmentAutoService.AutoAssignSubject(assignments, teachers.Take(1).ToList(), groups, curriculum, 4);
            Assert.Equal(1, result.SubjectsSkippedNoTeachers);
            Assert.Equal(0, SchoolDataService.GetAssignmentTeacherId(assignments, 0, 1, 4));
        }
    }
}
