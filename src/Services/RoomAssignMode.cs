namespace Zensalix.Services
{
    /// <summary>
    /// Who gives the mobile groups their rooms: the program after the engine's run, or the
    /// engine itself.
    /// </summary>
    public enum RoomAssignMode
    {
        Program,
        Fet,
    }
}
