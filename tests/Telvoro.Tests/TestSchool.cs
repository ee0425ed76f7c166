using System.Collections.Generic;
using System.Linq;
using Zensalix.Models;
using Zensalix.Services;

namespace Zensalix.Tests
{
    /// <summary>
    /// A small school in the database, saved through the services the set-up pages call: two
    /// levels (two groups in the first year, one in the second), one teacher per subject of the
    /// official curriculum, every group assigned, three classrooms plus a computer room, two labs
    /// (the halves of a group have their science practicals side by side) and a sports hall, each
    /// group in its own classroom. The official schedule and curriculum are the ones
    /// AccessDb.EnsureReady seeds. The engine solves it in about a second.
    /// </summary>
    internal static class TestSchool
    {
        public static void BuildSmall()
        {
            // InstitutionPage: groups per level.
            var counts = new[] { 2, 1, 0, 0 };
            SchoolDataService.SaveGroupCounts(counts);
            List<SchoolGroup> groups = SchoolDataService.BuildGroups(counts);

            // TeachersPage: one teacher for each subject the two levels study.
            var curriculum = CurriculumService.Load();
            var teachers = new List<Teacher>();
            var assignments = new List<Assignment>();
            for (int subject = 0; subject < SchoolConstants.SubjectCount; subject++)
            {
                if (!groups.Any(g => curriculum[g.LevelIndex, subject].IsActive))
                    continue;
                var teacher = new Teacher { Id = teachers.Count + 1, Name = "أستاذ " + SchoolConstants.SubjectNames[subject] };
                teacher.Subjects[subject] = true;
                teachers.Add(teacher);

                // AssignmentsPage: the teacher takes the subject in every group that studies it.
                foreach (SchoolGroup g in groups.Where(g => curriculum[g.LevelIndex, subject].IsActive))
                    SchoolDataService.SetAssignment(assignments, g.LevelIndex, g.GroupNum, subject, teacher.Id);
            }
            SchoolDataService.SaveTeachers(teachers);
            SchoolDataService.SaveAssignments(assignments);

            // RoomsPage: room counts per type, then each group in its own classroom.
            RoomTypeConfig[] configs = FacilityService.LoadRoomTypeConfigs();
            int[] roomCounts = { 3, 1, 2, 0, 1 };
            for (int i = 0; i < configs.Length; i++)
                configs[i].Count = roomCounts[i];
            List<Room> rooms = FacilityService.SyncRoomsFromConfigs(configs, FacilityService.LoadRooms());
            FacilityService.SaveRoomTypeConfigs(configs);
            FacilityService.SaveRooms(rooms);
            var assigns = new List<GroupRoomAssign>();
            List<Room> classrooms = FacilityService.RoomsOfType(rooms, FacilityConstants.RoomTypeTeaching);
            for (int i = 0; i < groups.Count; i++)
                FacilityService.SetGroupRoomId(assigns, groups[i].LevelIndex, groups[i].GroupNum, classrooms[i].Id);
            FacilityService.SaveGroupRoomAssigns(assigns);
        }
    }
}
