/*
 * Plain data for groups, teacher-to-group subject assignments and teachers, where a teacher's
 * subject flags are indexed like SchoolConstants.SubjectNames.
 */
using System.Collections.Generic;

namespace Zensalix.Models
{
    public class SchoolGroup
    {
        public int LevelIndex { get; set; }
        public int GroupNum { get; set; }
        /// <summary>مثل 1م3 — مستوى م فوج.</summary>
        public string Code { get; set; } = string.Empty;
    }

    public class Assignment
    {
        public int TeacherId { get; set; }
        public int LevelIndex { get; set; }
        public int GroupNum { get; set; }
        public int SubjectIndex { get; set; }
    }

    public class Teacher
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        /// <summary>
        /// One flag per subject index; a new teacher starts with every flag false.
        /// </summary>
        public bool[] Subjects { get; set; } = new bool[SchoolConstants.SubjectCount];

        public bool HasAnySubject()
        {
            foreach (var active in Subjects)
            {
                if (active)
                {
                    return true;
                }
            }

            return false;
        }

        public string SubjectsText()
        {
            var names = new List<string>();
            // The loop runs to SubjectCount, so the Subjects array must have at least that many
            // entries.
            for (var i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                if (Subjects[i])
                {
                    names.Add(SchoolConstants.SubjectNames[i]);
                }
            }

            // Names are joined with an Arabic comma, and a teacher with no subjects shows a dash.
            return names.Count == 0 ? "—" : string.Join("، ", names);
        }
    }
}
