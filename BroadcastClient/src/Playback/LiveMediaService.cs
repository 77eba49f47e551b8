using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using BroadcastClient.Models;
using BroadcastClient.Services;
using LibVLCSharp.Shared;

namespace BroadcastClient.Playback;

/// <summary>
/// Optimized is value 0, so an unset profile field defaults to it.
/// </summary>
internal enum ExternalVlcArgsProfile
{
    Optimized,
    Compatible,
    Minimal
}

/// <summary>
/// None is value 0, so an unset kind reads as None.
/// </summary>
internal enum ExternalVlcKind
{
    None,
    Vlc,
    Cvlc
}

/// <summary>
/// Plays a schedule's announcement: its text goes to the TTS server (ClientConfig.TtsUrl), the audio
/// that comes back is saved to a temp file and played at the schedule's volume, through external VLC
/// on Linux and LibVLC elsewhere. Announcements due together play one after another.
/// </summary>
internal sealed class LiveMediaService : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly LogDispatcher _log;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly LibVLC? _libVlc;

    public LiveMediaService(LogDispatcher log)
    {
        _log = log;
        // Program.Main initialises LibVLC off Linux; on Linux VLC runs as a process of its own.
        _libVlc = OperatingSystem.IsLinux() ? null : new LibVLC("--no-video");
    }

    public async Task PlayAsync(BroadcastSchedule schedule, string ttsUrl)
    {
        var token = _stop.Token;
        string? file = null;
        try
        {
            using var response = await Http.PostAsJsonAsync(
                ttsUrl,
                new { text = schedule.TtsContent, voice = schedule.VoiceType, speed = schedule.Speed, pitch = schedule.Pitch },
                token);
            response.EnsureSuccessStatusCode();
            // VLC probes the content itself; the extension only follows the server's type.
            var extension = response.Content.Headers.ContentType?.MediaType == "audio/mpeg" ? ".mp3" : ".wav";
            file = Path.Combine(Path.GetTempPath(), $"broadcastclient-tts-{Guid.NewGuid():N}{extension}");
            await using (var output = File.Create(file))
            {
                await response.Content.CopyToAsync(output, token);
            }

            _log.Info($"Schedule {schedule.ScheduleId} speech fetched ({new FileInfo(file).Length} bytes).");
            await _gate.WaitAsync(token);
            try
            {
                _log.Info($"Schedule {schedule.ScheduleId} speech playing at volume {schedule.Volume}.");
                var played = _libVlc is null
                    ? await PlayExternalAsync(file, schedule.Volume, token)
                    : await PlayLibVlcAsync(_libVlc, file, schedule.Volume, token);
                if (played)
                {
                    _log.Info($"Schedule {schedule.ScheduleId} speech finished.");
                }
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (Exception ex)
        {
            // PlayAsync runs unobserved, so every failure ends here; a stop on dispose is no failure.
            if (!token.IsCancellationRequested)
            {
                _log.Error($"Schedule {schedule.ScheduleId} speech failed: {ex.Message}");
            }
        }
        finally
        {
            if (file is not null)
            {
                File.Delete(file);
            }
        }
    }

    private async Task<bool> PlayExternalAsync(string file, int volume, CancellationToken token)
    {
        var kind = ExternalVlc.Kind;
        if (kind == ExternalVlcKind.None)
        {
            _log.Error("Neither cvlc nor vlc is on PATH; the announcement is not played.");
            return false;
        }

        // --gain 1 is the file's own level, so volume 80 plays at 0.8 of it.
        var gain = (Math.Clamp(volume, 0, 100) / 100.0).ToString("0.##", CultureInfo.InvariantCulture);
        var start = ExternalVlc.CreateStartInfo(kind, ["--play-and-exit", "--no-video", $"--gain={gain}", file]);
        start.RedirectStandardError = true;

        using var process = Process.Start(start)!;
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(token);
        }
        catch (OperationCanceledException)
        {
            process.Kill();
            throw;
        }

        if (process.ExitCode == 0)
        {
            return true;
        }

        // VLC writes many warnings; its last line usually names the reason, e.g. running as root.
        var reason = (await errors).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        _log.Error($"VLC exited with code {process.ExitCode}: {reason}");
        return false;
    }

    private async Task<bool> PlayLibVlcAsync(LibVLC libVlc, string file, int volume, CancellationToken token)
    {
        using var media = new Media(libVlc, file, FromType.FromPath);
        using var player = new MediaPlayer(media) { Volume = volume };
        // Continuations leave VLC's event thread, where disposing the player would deadlock.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        player.EndReached += (_, _) => done.TrySetResult(true);
        player.EncounteredError += (_, _) => done.TrySetResult(false);
        player.Play();
        using (token.Register(() => done.TrySetCanceled()))
        {
            if (await done.Task)
            {
                return true;
            }
        }

        _log.Error("LibVLC could not play the announcement.");
        return false;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _libVlc?.Dispose();
    }
}
