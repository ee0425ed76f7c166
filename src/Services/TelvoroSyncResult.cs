/*
 * Holds the outcome of a sync: a success flag and message, a user id, and counts of teachers,
 * timetable cells, sent and skipped items.
 */
using System.Net.Http;
using System.Web.Script.Serialization;

namespace Zensalix.Services
{
    public sealed class TelvoroSyncResult
    {
        public string Message { get; set; } = string.Empty;
        public bool Success { get; set; }
        public int UserId { get; set; }
        public int TeachersCount { get; set; }
        public int TimetableCellsCount { get; set; }
        public int SentCount { get; set; }
        public int SkippedCount { get; set; }
    }
}
