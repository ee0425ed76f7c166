/*
 * Exercises the room, week and time-constraint services the way the settings screens use them:
 * change the loaded model, save it, call DataCache.Invalidate, and reload to see what the database
 * kept. The tests cover room syncing and deletion, fixed rooms per group, preferred room types,
 * rebuilding the hours, study blocks per level, teacher unavailability, catch-up slots and the
 * extra constraints. Several tests show the cleaning done on save: values clamped to a range,
 * invalid entries dropped, padded text trimmed.
 */
using System.Collections.Generic;
using System.Linq;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Services.Access;
using Xunit;

namespace Zensalix.Tests
{
    /// <summary>
    /// Jobs 19 to 26: rooms, fixed rooms per group, preferred room types, week and periods, study
    /// times, teacher unavailability, catch-up lessons, extra constraints.
    /// </summary>
    public class RoomsAndTimesTests
    {
        /// <summary>
        /// Builds a day-and-hour pair with no level set.
        /// </summary>
        private static TimeSlot Slot(string day, string hour) => new TimeSlot { DayName = day, HourName = hour };

        [Fact]
        public void RoomsAreDefinedAndADeletedRoomLeavesItsGroup()
        {
            TestDb.Fresh();
            // SaveRoomsButton_Click: the defaults are 8 teaching rooms and 1 computer room.
            var configs = FacilityService.LoadRoomTypeConfigs();
            // Two lab rooms on top of the eight teaching rooms and one computer room give 11 rooms
            // in all.
            configs[FacilityConstants.RoomTypeLab].Count = 2;
            // Sync adds or removes rooms so each type matches its configured count. The configs
            // and the rooms are then saved separately.
            var rooms = FacilityService.SyncRoomsFromConfigs(configs, FacilityService.LoadRooms());
            FacilityService.SaveRoomTypeConfigs(configs);
            FacilityService.SaveRooms(rooms);
            DataCache.Invalidate();
            rooms = FacilityService.LoadRooms();
            Assert.Equal(11, rooms.Count);
            // Lab rooms are named from the lab prefix plus a running number.
            Assert.Equal(new[] { "L1", "L2" }, FacilityService.RoomsOfType(rooms, FacilityConstants.RoomTypeLab).Select(r => r.Name));

            // DeleteRoom_Click on S2, the fixed room of 1م1.
            var s2 = rooms[1];
            // Makes the second room in the list the fixed room of group 1 of level 0.
            FacilityService.SaveGroupRoomAssigns(new List<GroupRoomAssign> { new GroupRoomAssign { LevelIndex = 0, GroupNum = 1, RoomId = s2.Id } });
            var assigns = FacilityService.LoadGroupRoomAssigns();
            // No timetable exists yet, so the room is not in use and may be deleted.
            Assert.False(FacilityService.IsRoomUsed(s2, assigns, TimetableService.Load()));
            // The group's fixed-room row is removed before the room itself, so no assignment is
            // left pointing at a deleted room.
            FacilityService.UnassignRoom(assigns, s2.Id);
            FacilityService.SaveGroupRoomAssigns(assigns);
            rooms.RemoveAll(r => r.Id == s2.Id);
            FacilityService.SaveRooms(rooms);
            DataCache.Invalidate();

            Assert.DoesNotContain(FacilityService.LoadRooms(), r => r.Name == "S2");
            // After the delete, no group keeps a fixed room.
            Assert.Empty(FacilityService.LoadGroupRoomAssigns());
        }

        [Fact]
        public void RoomSyncKeepsRenamedRoomsAndClearingKeepsThePrefixes()
        {
            TestDb.Fresh();
            var configs = FacilityService.LoadRoomTypeConfigs();
            // Asks for three rooms of the first type and none of the second.
            configs[0].Count = 3;
            configs[1].Count = 0;
            var rooms = FacilityService.SyncRoomsFromConfigs(configs, new List<Room>());
            // A room marked Custom keeps its name across later syncs.
            rooms[1].Name = "المكتبة";
            rooms[1].Custom = true;
            configs[0].Prefix = "A";
            configs[0].Count = 2;
            // Going down to two rooms with a new prefix renames the generated room, keeps the
            // custom one and drops the third; the ids stay 1 and 2.
            rooms = FacilityService.SyncRoomsFromConfigs(configs, rooms);
            Assert.Equal(new[] { "A1", "المكتبة" }, rooms.Select(r => r.Name));
            Assert.Equal(new[] { 1, 2 }, rooms.Select(r => r.Id));

            // A lesson uses a room by id or by name; a cell without a subject is no lesson.
            Assert.True(FacilityService.IsRoomUsed(rooms[0], null, new List<TimetableCell> { new TimetableCell { Room = "a1", SubjectId = 4 } }));
            Assert.False(FacilityService.IsRoomUsed(rooms[0], null, new List<TimetableCell> { new TimetableCell { Room = "A1" } }));

            // A count above the limit is saved and reloads as 50.
            configs[0].Count = 75;
            FacilityService.SaveRoomTypeConfigs(configs);
            FacilityService.SaveRooms(rooms);
            DataCache.Invalidate();
            Assert.Equal(50, FacilityService.LoadRoomTypeConfigs()[0].Count);

            // Clearing removes every room but keeps each type's prefix, with its count reset to
            // zero.
            FacilityService.ClearAllRooms();
            DataCache.Invalidate();
            Assert.Empty(FacilityService.LoadRooms());
            var cleared = FacilityService.LoadRoomTypeConfigs()[0];
            Assert.Equal(("A", 0), (cleared.Prefix, cleared.Count));
        }

        [Fact]
        public void FixedRoomsPerGroupAreSavedAndTheOthersCountAsMobile()
        {
            TestDb.Fresh();
            // Three groups at level 0 and none elsewhere.
            SchoolDataService.SaveGroupCounts(new[] { 3, 0, 0, 0 });
            var assigns = FacilityService.LoadGroupRoomAssigns();
            // Fixed rooms for the three groups: room 5, then -1, then room 6 changed to 0.
            FacilityService.SetGroupRoomId(assigns, 0, 1, 5);
            FacilityService.SetGroupRoomId(assigns, 0, 2, -1);
            FacilityService.SetGroupRoomId(assigns, 0, 3, 6);
            FacilityService.SetGroupRoomId(assigns, 0, 3, 0); // back to unset: no row
            FacilityService.SaveGroupRoomAssigns(assigns);
            DataCache.Invalidate();

            assigns = FacilityService.LoadGroupRoomAssigns();
            // A -1 is kept as a row and 0 is not, so two rows remain.
            Assert.Equal(2, assigns.Count);
            Assert.Equal((5, -1, 0), (FacilityService.GetGroupRoomId(assigns, 0, 1),
                FacilityService.GetGroupRoomId(assigns, 0, 2), FacilityService.GetGroupRoomId(assigns, 0, 3)));
            // The groups without a positive room id (the -1 group and the unset group) count as
            // mobile, giving 2.
            Assert.Equal(2, FacilityService.CountMobileGroups());
            // Room 5 counts as taken when asked for group 2 because group 1 holds it; asking for
            // group 1 itself is no clash.
            Assert.True(FacilityService.IsTeachingRoomTaken(assigns, 5, 0, 2));
            Assert.False(FacilityService.IsTeachingRoomTaken(assigns, 5, 0, 1));
        }

        [Fact]
        public void PreferredRoomTypesAreSavedKeepingTheOtherConstraints()
        {
            TestDb.Fresh();
            var cx = ExtraConstraintsService.Load();
            // Sets an unrelated rule first so the later save can show that it is kept.
            cx.FrEnNotSamePeriod = true;
            ExtraConstraintsService.Save(cx);

            // SavePreferredRooms_Click
            cx = ExtraConstraintsService.Load() ?? ExtraConstraintsService.Default();
            cx.SubjectPreferredRooms = false;
            cx.SpoPreferredRoomTypes = new List<int> { 0 };
            // Two types are given, but only the first is kept.
            cx.PhyTpPreferredRoomTypes = new List<int> { 3, 2 };
            cx.InfoPreferredRoomTypes = new List<int> { 9 };
            ExtraConstraintsService.Save(cx);
            DataCache.Invalidate();

            var back = ExtraConstraintsService.Load();
            Assert.False(back.SubjectPreferredRooms);
            Assert.True(back.FrEnNotSamePeriod);
            Assert.Equal(new[] { 0 }, back.SpoPreferredRoomTypes);
            Assert.Equal(new[] { 3 }, back.PhyTpPreferredRoomTypes); // one type per subject
            Assert.Equal(new[] { 1 }, back.InfoPreferredRoomTypes);  // no valid type: the default
        }

        [Fact]
        public void WeekAndPeriodsAreSavedWithTheRebuiltHours()
        {
            TestDb.Fresh();
            // SaveSettingsButton_Click
            var cfg = ScheduleService.Load();
            cfg.MorningCount = 5;
            cfg.EveningCount = 3;
            cfg.SlotMinutes = 45;
            cfg.MorningStart = "07:30";
            cfg.EveningStart = "13:30";
            cfg.IncludeLunchBreak = false;
            cfg.Days[5].Active = true;
            // RebuildHours runs before Save so the stored hour list matches the new counts and
            // start times.
            ScheduleService.RebuildHours(cfg);
            ScheduleService.Save(cfg);
            DataCache.Invalidate();

            var back = ScheduleService.Load();
            // Five morning and three evening slots, with no lunch break, give eight hours.
            Assert.Equal(8, back.HourCount);
            // Morning slots step by 45 minutes from 07:30 to 10:30, and the evening restarts at
            // 13:30.
            Assert.Equal(new[] { "07:30", "08:15", "09:00", "09:45", "10:30", "13:30", "14:15", "15:00" },
                back.Hours.Take(8).Select(h => h.Name));
            // The last evening slot starts at 15:00 and ends 45 minutes later.
            Assert.Equal("15:45", back.Hours[7].EndName);
            // Activating day index 5 makes the active week six days long.
            Assert.Equal(6, TimeConstraintsService.ActiveDayNames(back).Count);
        }

        [Fact]
        public void HoursAreCappedAtTwelveAndAnUnreadableStartIsEight()
        {
            TestDb.Fresh();
            var cfg = ScheduleService.CreateDefault();
            // Seven plus six slots plus a break would pass twelve, so the list is capped at twelve
            // entries.
            cfg.MorningCount = 7;
            cfg.EveningCount = 6;
            cfg.IncludeLunchBreak = true;
            // An unreadable morning start falls back to 08:00.
            cfg.MorningStart = "x";
            ScheduleService.RebuildHours(cfg);

            Assert.Equal(12, cfg.HourCount);
            // The seven morning slots run from 08:00 to 15:00.
            Assert.Equal(("08:00", "15:00"), (cfg.Hours[0].Name, cfg.Hours[6].EndName));
            Assert.False(cfg.Hours[7].Active); // the break
            // After seven morning slots and the break, only four evening slots fit within twelve.
            Assert.Equal(4, TimeConstraintsService.ActiveHours(cfg, "مسائية").Count);
        }

        [Fact]
        public void StudyTimesAreSavedPerLevel()
        {
            TestDb.Fresh();
            var blocks = TimeConstraintsService.LoadStudyBlocks();
            // Toggling for levels 0 and 2 adds one block per level.
            var levels = new List<int> { 0, 2 };
            TimeConstraintsService.ToggleTimeSlotForLevels(blocks, "الخميس", "14:00", levels);
            // Two Tuesday hours for level 3 add two more blocks, four in all.
            TimeConstraintsService.SetPeriodSlots(blocks, new[] { "الثلاثاء" }, new[] { "14:00", "15:00" }, true, new List<int> { 3 });
            TimeConstraintsService.SaveStudyBlocks(blocks);
            DataCache.Invalidate();

            blocks = TimeConstraintsService.LoadStudyBlocks();
            Assert.Equal(4, blocks.Count);
            // Only the listed levels are blocked; level 1 stays open at that time.
            Assert.True(TimeConstraintsService.HasTimeSlotForLevels(blocks, "الخميس", "14:00", levels));
            Assert.False(TimeConstraintsService.HasTimeSlot(blocks, "الخميس", "14:00", 1));
            Assert.True(TimeConstraintsService.HasTimeSlot(blocks, "الثلاثاء", "15:00", 3));
        }

        [Fact]
        public void AStudyBlockClosesACellOnlyWhenEveryLevelIsBlocked()
        {
            TestDb.Fresh();
            var blocks = new List<TimeSlot>();
            var three = new List<int> { 0, 1, 2 };
            // Blocks three of the four levels at the same cell.
            TimeConstraintsService.ToggleTimeSlotForLevels(blocks, "الأحد", "08:00", three);
            // Called without levels, the cell counts as closed only when all four levels are
            // blocked, so it is still allowed here.
            Assert.True(TimeConstraintsService.IsStudyTimeAllowed(blocks, "الأحد", "08:00"));
            // Limited to levels 0 and 2, both of which are blocked, the cell is closed.
            Assert.False(TimeConstraintsService.IsStudyTimeAllowed(blocks, "الأحد", "08:00", new List<int> { 0, 2 }));
            // Toggling the same cell again removes all three blocks.
            TimeConstraintsService.ToggleTimeSlotForLevels(blocks, "الأحد", "08:00", three);
            Assert.Empty(blocks);

            // A block without a valid level is stored for all four levels.
            TimeConstraintsService.SaveStudyBlocks(new List<TimeSlot> { new TimeSlot { DayName = " الأحد ", HourName = "09:00", LevelIndex = -1 } });
            DataCache.Invalidate();
            Assert.False(TimeConstraintsService.IsStudyTimeAllowed(TimeConstraintsService.LoadStudyBlocks(), "الأحد", "09:00"));
        }

        [Fact]
        public void TeacherUnavailabilityIsSavedForOneTeacherAndForAGroup()
        {
            TestDb.Fresh();
            var items = TimeConstraintsService.LoadTeacherNA();
            var slots = new List<TimeSlot>();
            // Each toggle adds one hour; toggling a present hour would remove it.
            TimeConstraintsService.ToggleTimeSlot(slots, "الأحد", "08:00");
            TimeConstraintsService.ToggleTimeSlot(slots, "الأحد", "09:00");
            // Replaces teacher 1's slots with the two Sunday hours.
            TimeConstraintsService.SetTeacherSlots(items, 1, slots);
            // Replace mode gives teachers 2 and 3 the Thursday slot only.
            TimeConstraintsService.ApplySlotsToTeachers(items, new List<int> { 2, 3 }, new List<TimeSlot> { Slot("الخميس", "16:00") }, replaceMode: true);
            TimeConstraintsService.SaveTeacherNA(items);
            DataCache.Invalidate();

            items = TimeConstraintsService.LoadTeacherNA();
            Assert.Equal(new[] { "08:00", "09:00" }, TimeConstraintsService.GetTeacherSlots(items, 1).Select(s => s.HourName));
            // Teacher 3 got the Thursday slot through the group apply.
            Assert.Equal(new[] { "الخميس" }, TimeConstraintsService.GetTeacherSlots(items, 3).Select(s => s.DayName));
        }

        [Fact]
        public void TeacherSlotsMergeOrReplaceAndStudyBlockedCellsStayOut()
        {
            TestDb.Fresh();
            var items = new List<TeacherTimeSlot> { new TeacherTimeSlot { TeacherId = 1, DayName = "الأحد", HourName = "08:00" } };
            var thursday = new List<TimeSlot> { Slot("الخميس", "16:00") };
            // Merge mode adds the slot to teacher 1's existing one, and id 0 is skipped.
            TimeConstraintsService.ApplySlotsToTeachers(items, new List<int> { 1, 0 }, thursday, replaceMode: false);
            Assert.Equal(2, TimeConstraintsService.GetTeacherSlots(items, 1).Count);
            Assert.DoesNotContain(items, x => x.TeacherId == 0);
            // Replace mode leaves teacher 1 with only the Thursday slot.
            TimeConstraintsService.ApplySlotsToTeachers(items, new List<int> { 1 }, thursday, replaceMode: true);
            Assert.Single(items);

            // Default week: 5 days × 8 lessons. One cell is closed for study, one more is unavailable.
            var blocks = new List<TimeSlot>();
            TimeConstraintsService.SetPeriodSlots(blocks, new[] { "الخميس" }, new[] { "16:00" }, true);
            // The Thursday cell is closed for study, so it is removed from the teacher's slots.
            Assert.Empty(TimeConstraintsService.KeepStudyAllowedSlots(thursday, blocks));
            var unavailable = new List<TimeSlot> { Slot("الأحد", "08:00"), Slot("الخميس", "16:00") };
            // The 40 cells, minus the study-blocked Thursday cell, minus the unavailable Sunday
            // cell, give 38; the Thursday unavailability is not subtracted a second time.
            Assert.Equal(38, TimeConstraintsService.CountTeacherAllowedSlots(ScheduleService.Load(), blocks, unavailable));
        }

        [Fact]
        public void CatchUpSettingsAndManualSlotsAreSaved()
        {
            TestDb.Fresh();
            // Manual mode is saved together with same-hour grouping.
            RattrapageSettingsService.Save(new RattrapageSettings { ScheduleMode = RattrapageScheduleMode.Manual, GroupSameHour = true });
            var required = RattrapageSlotsService.SubjectsWithRattrapage(CurriculumService.Load());
            // The default curriculum marks subjects 0, 1 and 4 for catch-up lessons.
            Assert.Equal(new[] { 0, 1, 4 }, required);

            // RattrapageManualDialog.Save_Click: one slot per catch-up subject.
            RattrapageSlotsService.Save(required.Select((s, i) =>
                new RattrapagePreferredSlot { SubjectIndex = s, DayName = "الأحد", HourName = (14 + i) + ":00" }));

            var settings = RattrapageSettingsService.Load();
            Assert.Equal((RattrapageScheduleMode.Manual, true), (settings.ScheduleMode, settings.GroupSameHour));
            // Slots come back keyed by subject index.
            var slots = RattrapageSlotsService.LoadBySubject();
            Assert.Equal(new[] { 0, 1, 4 }, slots.Keys.OrderBy(k => k));
            Assert.Equal("16:00", slots[4].HourName);
        }

        [Fact]
        public void ManualCatchUpNeedsSameHourGroupingAndBlankSlotsAreDropped()
        {
            TestDb.Fresh();
            // Manual mode without same-hour grouping is stored as LastEvening.
            RattrapageSettingsService.Save(new RattrapageSettings { ScheduleMode = RattrapageScheduleMode.Manual, GroupSameHour = false });
            Assert.Equal(RattrapageScheduleMode.LastEvening, RattrapageSettingsService.Load().ScheduleMode);
            // An undefined mode value also falls back to LastEvening.
            RattrapageSettingsService.Save(new RattrapageSettings { ScheduleMode = (RattrapageScheduleMode)42, GroupSameHour = true });
            Assert.Equal(RattrapageScheduleMode.LastEvening, RattrapageSettingsService.Load().ScheduleMode);

            // The blank hour and the out-of-range subject 14 are dropped, and the padded day is
            // trimmed, leaving one slot.
            RattrapageSlotsService.Save(new[]
            {
                new RattrapagePreferredSlot { SubjectIndex = 0, DayName = "الأحد", HourName = " " },
                new RattrapagePreferredSlot { SubjectIndex = 14, DayName = "الأحد", HourName = "08:00" },
                new RattrapagePreferredSlot { SubjectIndex = 1, DayName = " الإثنين ", HourName = "09:00" },
            });
            var loaded = RattrapageSlotsService.Load().Single();
            Assert.Equal((1, "الإثنين"), (loaded.SubjectIndex, loaded.DayName));
        }

        [Fact]
        public void ExtraConstraintsAreSavedWithTheirHoursPerSubject()
        {
            TestDb.Fresh();
            // Save_Click
            var c = new ExtraConstraints
            {
                StudentsEarlyStart = true,
                TeacherMaxGapsWeek = true,
                TeacherMaxGapsValue = 3,
                TeacherMaxMorningHours = true,
                TeacherMaxMorningHoursValue = 3,
                NoRepeatSocialStudiesSameDay = false,
                SubjectPreferredStarts = true,
                SubjectRejectedStarts = true,
            };
            // Hours are trimmed, and the subject is marked as having preferred hours.
            c.SetPreferredHours(4, new[] { "08:00", " 09:00 " });
            c.SetRejectedHours(13, new[] { "17:00" });
            ExtraConstraintsService.Save(c);
            DataCache.Invalidate();

            var back = ExtraConstraintsService.Load();
            Assert.True(back.StudentsEarlyStart && back.TeacherMaxGapsWeek && back.TeacherMaxMorningHours);
            Assert.True(back.SubjectPreferredStarts && back.SubjectRejectedStarts);
            Assert.False(back.NoRepeatSocialStudiesSameDay);
            Assert.Equal((3, 3), (back.TeacherMaxGapsValue, back.TeacherMaxMorningHoursValue));
            Assert.Equal(new[] { "08:00", "09:00" }, back.GetPreferredHours(4));
            // Setting hours for subject 4 also set its preferred flag.
            Assert.True(back.PreferredSubjects[4]);
            Assert.Equal(new[] { "17:00" }, back.GetRejectedHours(13));
        }

        [Fact]
        public void ExtraConstraintValuesAreClampedAndRetiredRulesStayOff()
        {
            TestDb.Fresh();
            var c = new ExtraConstraints
            {
                TeacherMaxGapsValue = 99,
                TeacherMaxMorningHoursValue = 9,
                TeacherMinEveningHoursValue = 0,
                TeacherMaxHoursDaily = true,
                StudentsFullMorning = true,
            };
            // Subject 20 is out of range and subject 5 has only a blank hour; both are dropped on
            // save.
            c.PreferredHoursBySubject[20] = new List<string> { "08:00" };
            c.PreferredHoursBySubject[5] = new List<string> { " " };
            ExtraConstraintsService.Save(c);
            DataCache.Invalidate();

            var back = ExtraConstraintsService.Load();
            // Values are clamped on save: 99 gaps becomes 40, 9 morning hours becomes 4, and 0
            // evening hours becomes 2.
            Assert.Equal((40, 4, 2), (back.TeacherMaxGapsValue, back.TeacherMaxMorningHoursValue, back.TeacherMinEveningHoursValue));
            // These two rules come back false even though they were saved as true.
            Assert.False(back.TeacherMaxHoursDaily || back.StudentsFullMorning);
            Assert.Empty(back.PreferredHoursBySubject);
        }
    }
}
