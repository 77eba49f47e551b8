using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using BroadcastClient.Services;
using SysProcess = System.Diagnostics.Process;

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
