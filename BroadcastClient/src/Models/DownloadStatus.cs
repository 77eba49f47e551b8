namespace BroadcastClient.Models;

/// <summary>
/// Progress of MediaCache's downloads, raised on every change; RemainingFiles counts queued and
/// running files, TotalFiles the files of the current batch.
/// </summary>
public sealed class DownloadStatus
{
    public bool IsDownloading { get; init; }

    public int ActiveDownloads { get; init; }

    public int RemainingFiles { get; init; }

    public int TotalFiles { get; init; }

    public string? CurrentFile { get; init; }

    /// <summary>
    /// Progress of CurrentFile in percent; null when the server sent no length.
    /// </summary>
    public double? Percent { get; init; }
}
