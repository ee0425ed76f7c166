/*
 * Data holders for remote generation: FetVpsJobStatus carries the id, status, message and
 * result_ready values read from a job reply, and FetVpsRunResult reports a run's outcome, output
 * folder and job id to its caller.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using Zensalix.Models;

namespace Zensalix.Services;

/// <summary>
/// حالة مهمة FET على الخادم.
/// </summary>
public sealed class FetVpsJobStatus
{
    public string Id { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool ResultReady { get; set; }
}

public sealed class FetVpsRunResult
{
    public bool Success { get; set; }
    public bool Cancelled { get; set; }
    public string Message { get; set; } = string.Empty;
    public string ResultDirectory { get; set; } = string.Empty;
    public string JobId { get; set; } = string.Empty;
}
