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
    /// again. Tries for about two seconds; returns false when it never got through.
    /// </summary>
    public static async Task<bool> SendRcCommandAsync(string socketPath, string command, string? expect = null)
    {
        for (var attempt = 0; attempt < 40; attempt++)
        {
            try
            {
                using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath));
                await socket.SendAsync(Encoding.ASCII.GetBytes(command + "\n"), SocketFlags.None);
                if (expect is null || (await ReadAnswerAsync(socket)).Contains(expect, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
            }

            await Task.Delay(50);
        }

        return false;
    }

    /// <summary>
    /// Reads the answer to one command, which ends with "command: returned code"; waits a second
    /// at most.
    /// </summary>
    private static async Task<string> ReadAnswerAsync(Socket socket)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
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
