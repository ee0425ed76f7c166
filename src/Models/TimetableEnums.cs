namespace Zensalix.Models
{
    /// <summary>Whose timetable a cell belongs to. Stored as an integer in TimetableCells.Kind.</summary>
    public enum TimetableKind
    {
        Group = 0,
        Teacher = 1,
        Room = 2,
    }

    /// <summary>
    /// The part of a subject that a lesson is. Course to Rattrapage follow the order of
    /// FetSubjectMapRow.ComponentOptions (0 to 3); None marks a name without a component.
    /// </summary>
    public enum SubjectComponent
    {
        None = -1,
        Course = 0,
        Td = 1,
        Tp = 2,
        Rattrapage = 3,
    }

    /// <summary>Page layout of a printed table. Stored as an integer in PrintSettings.TableLayout.</summary>
    public enum PrintTableLayout
    {
        DaysAsRows = 0,
        DaysAsColumns = 1,
    }

    /// <summary>Where the catch-up lessons go. Stored as an integer in RattrapageSettings.ScheduleMode.</summary>
    public enum RattrapageScheduleMode
    {
        LastEvening = 0,
        LastMorning = 1,
        LastMorningOrLastEvening = 2,
        LastMorningOrFirstOrLastEvening = 3,
        Manual = 4,
    }
}
