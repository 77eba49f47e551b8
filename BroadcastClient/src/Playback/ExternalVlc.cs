using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace BroadcastClient.Playback;

/// <summary>
/// Finds and starts the external VLC used on Linux, and talks to its rc socket. Shared by
/// MonitorPlayer and LiveMediaService.
/// </summary>
internal static class ExternalVlc
{
    private static readonly Lazy<ExternalVlcKind> LazyKind = new(Detect);
    // The latest send to each rc socket, which CancelRcCommand ends.
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> LatestSends = new();

    /// <summary>
    /// Looked up once per process: cvlc first, then vlc, on PATH.
    /// </summary>
    public static ExternalVlcKind Kind => LazyKind.Value;

    /// <summary>
    /// Start info for the given kind; plain vlc gets "-I dummy" so it opens no interface of its
    /// own. Output is not redirected, so nothing has to drain it.
    /// </summary>
    public static ProcessStartInfo CreateStartInfo(ExternalVlcKind kind, IEnumerable<string> args)
    {
        var info = new ProcessStartInfo(kind == ExternalVlcKind.Cvlc ? "cvlc" : "vlc") { UseShellExecute = false };
        if (kind == ExternalVlcKind.Vlc)
        {
            info.ArgumentList.Add("-I");
            info.ArgumentList.Add("dummy");
        }

        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        return info;
    }

    /// <summary>
    /// Writes one command line to the rc socket of a running VLC (started with
    /// --extraintf oldrc --rc-unix path --rc-fake-tty). VLC creates the socket a moment after it
    /// starts, and it drops a command that comes before its input is open while still answering
    /// "returned 0"; so when expect is given, the answer must hold it, else the command is sent
    /// again. Tries for about two seconds; returns false when it never got through, or when a newer
    /// command to the same socket or CancelRcCommand ended it first, so an older value never
    /// lands after a newer one.
    /// </summary>
    public static async Task<bool> SendRcCommandAsync(string socketPath, string command, string? expect = null)
    {
        CancelRcCommand(socketPath);
        var cancel = new CancellationTokenSource();
        LatestSends[socketPath] = cancel;
        for (var attempt = 0; attempt < 40 && !cancel.IsCancellationRequested; attempt++)
        {
            try
            {
                using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath), cancel.Token);
                await socket.SendAsync(Encoding.ASCII.GetBytes(command + "\n"), SocketFlags.None, cancel.Token);
                if (expect is null || (await ReadAnswerAsync(socket, cancel.Token)).Contains(expect, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
            }

            await Task.Delay(50);
        }

        return false;
    }

    /// <summary>
    /// Ends the send still retrying on the socket, if any.
    /// </summary>
    public static void CancelRcCommand(string socketPath)
    {
        if (LatestSends.TryGetValue(socketPath, out var send))
        {
            send.Cancel();
        }
    }

    /// <summary>
    /// Reads the answer to one command, which ends with "command: returned code"; waits a second
    /// at most, and less when the send is cancelled.
    /// </summary>
    private static async Task<string> ReadAnswerAsync(Socket socket, CancellationToken cancel)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(1));
        var answer = new StringBuilder();
        var buffer = new byte[1024];
        try
        {
            while (!answer.ToString().Contains("returned", StringComparison.Ordinal))
            {
                var read = await socket.ReceiveAsync(buffer, SocketFlags.None, timeout.Token);
                if (read == 0)
                {
                    break;
                }

                answer.Append(Encoding.ASCII.GetString(buffer, 0, read));
            }
        }
        catch (OperationCanceledException)
        {
        }

        return answer.ToString();
    }

    private static ExternalVlcKind Detect()
    {
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        bool OnPath(string name) => dirs.Any(dir => File.Exists(Path.Combine(dir, name)));
        return OnPath("cvlc") ? ExternalVlcKind.Cvlc : OnPath("vlc") ? ExternalVlcKind.Vlc : ExternalVlcKind.None;
    }
}
