using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Threading;
using BroadcastClient.Models;
using BroadcastClient.Services;

namespace BroadcastClient.Playback;

/// <summary>
/// Keeps one file per media URL in cache/, named by the SHA-256 hex of the URL plus the URL's
/// extension. Missing files download one at a time on a background task; StatusChanged is raised
/// on the UI thread.
/// </summary>
public sealed class MediaCache
{
    private static readonly HttpClient Http = new();
    private readonly LogDispatcher _log;
    private readonly string _folder;
    private readonly object _sync = new();
    private readonly List<string> _queue = new();
    private HashSet<string> _wanted = new();
    private string? _active;
    private double? _percent;
    private int _total;
    private bool _running;

    public MediaCache(LogDispatcher log)
        : this(log, Path.Combine(UpdateState.ResolveBaseDirectory(), "cache"))
    {
    }

    internal MediaCache(LogDispatcher log, string folder)
    {
        _log = log;
        _folder = folder;
        Directory.CreateDirectory(folder);
    }

    public event Action<DownloadStatus>? StatusChanged;

    /// <summary>
    /// Sets the wanted URLs; queued downloads of other URLs are dropped, a running one finishes.
    /// </summary>
    public void PrepareDownloads(IEnumerable<string> urls)
    {
        int dropped;
        lock (_sync)
        {
            _wanted = urls.ToHashSet();
            dropped = _queue.RemoveAll(url => !_wanted.Contains(url));
            _total -= dropped;
        }

        if (dropped > 0)
        {
            RaiseStatus();
        }
    }

    /// <summary>
    /// Queues the http(s) URLs that are neither cached nor already queued or running. Only wanted
    /// URLs are taken, so nothing is queued after PrepareDownloads with an empty list (update).
    /// </summary>
    public void QueueDownloads(IEnumerable<string> urls)
    {
        var added = 0;
        var start = false;
        lock (_sync)
        {
            foreach (var url in urls.Distinct())
            {
                if (!IsHttp(url) || !_wanted.Contains(url) || url == _active || _queue.Contains(url) ||
                    File.Exists(PathFor(url)))
                {
                    continue;
                }

                _queue.Add(url);
                added++;
            }

            _total += added;
            if (added > 0 && !_running)
            {
                _running = start = true;
            }
        }

        if (added == 0)
        {
            return;
        }

        RaiseStatus();
        if (start)
        {
            _ = Task.Run(RunQueueAsync);
        }
    }

    /// <summary>
    /// Deletes every cached file that belongs to none of the given URLs; the file being downloaded
    /// is spared.
    /// </summary>
    public void PruneCacheTo(IEnumerable<string> urls)
    {
        var keep = urls.Where(url => !string.IsNullOrWhiteSpace(url)).Select(PathFor).ToHashSet();
        lock (_sync)
        {
            if (_active is not null)
            {
                keep.Add(PathFor(_active) + ".download");
            }
        }

        foreach (var file in Directory.GetFiles(_folder).Where(file => !keep.Contains(file)))
        {
            try
            {
                File.Delete(file);
                _log.Info($"Cache file removed: {Path.GetFileName(file)}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.Warn($"Cache file {Path.GetFileName(file)} could not be removed: {ex.Message}");
            }
        }
    }

    public string? TryGetCachedPath(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var path = PathFor(url);
        return File.Exists(path) ? path : null;
    }

    private async Task RunQueueAsync()
    {
        while (true)
        {
            string url;
            lock (_sync)
            {
                if (_queue.Count == 0)
                {
                    // The batch is over, so the next one counts its total from zero.
                    _active = null;
                    _percent = null;
                    _total = 0;
                    _running = false;
                    break;
                }

                url = _queue[0];
                _queue.RemoveAt(0);
                _active = url;
                _percent = null;
            }

            RaiseStatus();
            await DownloadAsync(url);
        }

        RaiseStatus();
    }

    private async Task DownloadAsync(string url)
    {
        // Written under a temporary name and renamed when complete, so a cached name never holds
        // a partial file.
        var target = PathFor(url);
        var temp = target + ".download";
        try
        {
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var length = response.Content.Headers.ContentLength;
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var file = File.Create(temp))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    // Raised only when the whole percent changes, not for every buffer.
                    var percent = length > 0 ? Math.Floor(done * 100.0 / length.Value) : (double?)null;
                    if (percent != _percent)
                    {
                        lock (_sync)
                        {
                            _percent = percent;
                        }

                        RaiseStatus();
                    }
                }
            }

            File.Move(temp, target, overwrite: true);
            _log.Info($"Media cached: {url}");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or UnauthorizedAccessException)
        {
            _log.Warn($"Media download failed ({url}): {ex.Message}");
            File.Delete(temp);
        }
    }

    private void RaiseStatus()
    {
        DownloadStatus status;
        lock (_sync)
        {
            status = new DownloadStatus
            {
                IsDownloading = _active is not null,
                ActiveDownloads = _active is null ? 0 : 1,
                RemainingFiles = _queue.Count + (_active is null ? 0 : 1),
                TotalFiles = _total,
                CurrentFile = _active is null ? null : Path.GetFileName(new Uri(_active).AbsolutePath),
                Percent = _percent
            };
        }

        // VideoManager handles it, and VideoManager runs on the UI thread only.
        Dispatcher.UIThread.Post(() => StatusChanged?.Invoke(status));
    }

    private static bool IsHttp(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private string PathFor(string url)
    {
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url)));
        var extension = Path.GetExtension(Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url);
        return Path.Combine(_folder, hash + extension);
    }
}
