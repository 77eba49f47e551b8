/*
 * Runs a live view from a networked video recorder through a native SDK on Windows. Start logs in,
 * picks a channel and opens a real-play stream that renders into a window the caller supplies;
 * Stop or Dispose tears the stream down. SDK initialisation and DLL search-path setup run once per
 * process, under a static lock, before the first login. Per-session state (user id, play handle,
 * data flag) is guarded by _sync, and the SDK's data callback stamps a last-data time that
 * TryGetDataSilence turns into an age. Start stops any earlier session held by the same instance
 * before opening a new one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace BroadcastClient.Services;

internal sealed class HikRealPlaySession : IDisposable
{
    /// <summary>
    /// Static because SDK initialisation is process-wide; it serialises EnsureSdkInitialized across
    /// every session instance.
    /// </summary>
    private static readonly object SdkSync = new();
    private readonly LogDispatcher _log;
    private readonly object _sync = new();
    /// <summary>
    /// UTC ticks of the last data callback, read and written through Interlocked so
    /// TryGetDataSilence can read it after releasing _sync; StopLocked sets it to 0.
    /// </summary>
    private long _lastDataUtcTicks;
    /// <summary>
    /// -1 means not logged in; Start, StopLocked and IsRunning treat any negative value as no
    /// login.
    /// </summary>
    private int _userId = -1;
    /// <summary>
    /// -1 means no open stream; OnRealData compares incoming handles against this value.
    /// </summary>
    private int _realPlayHandle = -1;
    private bool _hasDataSinceStart;
    /// <summary>
    /// Keeps the delegate passed to native code reachable for the life of the instance; a delegate
    /// held only in a local could be garbage-collected while the SDK still calls through its
    /// function pointer.
    /// </summary>
    private Native.REALDATACALLBACK? _realDataCallback;
    private bool _disposed;
    /// <summary>
    /// Set only under SdkSync; a failed init leaves it false, so a later Start retries the
    /// initialisation.
    /// </summary>
    private static bool _sdkInitialized;

    public HikRealPlaySession(LogDispatcher log)
    {
        _log = log;
    }

    /// <summary>
    /// Returns true only after both login and real-play succeed; on any failure both ids end at -1.
    /// Needs a non-blank host and login, a camera number above zero and a non-zero window handle; a
    /// null password is sent as empty.
    /// </summary>
    public bool Start(
        string host,
        int port,
        string loginId,
        string password,
        int cameraNo,
        int? nvrChannelCount,
        IntPtr playWindowHandle)
    {
        if (_disposed)
        {
            return false;
        }

        if (!OperatingSystem.IsWindows())
        {
            _log.Warn("Hik RealPlay is only supported on Windows.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(host) ||
            string.IsNullOrWhiteSpace(loginId) ||
            cameraNo <= 0)
        {
            _log.Warn("Hik RealPlay start skipped: missing host/login/channel.");
            return false;
        }

        if (playWindowHandle == IntPtr.Zero)
        {
            _log.Warn("Hik RealPlay start skipped: invalid target HWND.");
            return false;
        }

        // Runs outside _sync because it takes its own static lock.
        if (!EnsureSdkInitialized(_log))
        {
            return false;
        }

        lock (_sync)
        {
            // Releases any stream and login this instance already holds, so a repeated Start
            // replaces the old session instead of leaving it open.
            StopLocked();

            _realDataCallback ??= OnRealData;
            _hasDataSinceStart = false;
            // With _hasDataSinceStart false, TryGetDataSilence reports nothing until the first
            // callback arrives, whatever this stamp holds.
            Interlocked.Exchange(ref _lastDataUtcTicks, DateTime.UtcNow.Ticks);

            // A non-positive port becomes 8000 and any other value is clamped to 1..65535, e.g. 0
            // gives 8000 and 70000 gives 65535. The reserved array is allocated at its declared
            // SizeConst length.
            var login = new Native.NET_DVR_USER_LOGIN_INFO
            {
                sDeviceAddress = host.Trim(),
                byUseTransport = 0,
                wPort = (ushort)Math.Clamp(port <= 0 ? 8000 : port, 1, 65535),
                sUserName = loginId.Trim(),
                sPassword = (password ?? string.Empty).Trim(),
                cbLoginResult = IntPtr.Zero,
                pUser = IntPtr.Zero,
                bUseAsynLogin = 0,
                byProxyType = 0,
                byUseUTCTime = 0,
                byLoginMode = 0,
                byHttps = 0,
                iProxyID = 0,
                byVerifyMode = 0,
                byRes2 = new byte[119]
            };

            // Output buffer that the login fills with the device description;
            // BuildChannelCandidates reads its analog and digital channel counts.
            var info = new Native.NET_DVR_DEVICEINFO_V40
            {
                struDeviceV30 = Native.NET_DVR_DEVICEINFO_V30.Create(),
                byRes2 = new byte[2],
                byRes3 = new byte[238]
            };

            // A negative id means failure; the SDK error code is read straight away and logged,
            // and _userId is put back to -1.
            _userId = Native.NET_DVR_Login_V40(ref login, ref info);
            if (_userId < 0)
            {
                var loginError = Native.NET_DVR_GetLastError();
                _log.Warn($"Hik login failed (host={host}, channel={cameraNo}, code={loginError}).");
                _userId = -1;
                return false;
            }

            // Because cameraNo is above zero here, the first candidate is always cameraNo itself.
            var channelCandidates = BuildChannelCandidates(cameraNo, nvrChannelCount, info);
            var preview = new Native.NET_DVR_PREVIEWINFO
            {
                lChannel = channelCandidates.Count > 0 ? channelCandidates[0] : cameraNo,
                dwStreamType = 0,
                dwLinkMode = 0,
                hPlayWnd = playWindowHandle,
                bBlocked = 1,
                bPassbackRecord = 0,
                byPreviewMode = 0,
                byStreamID = new byte[32],
                byProtoType = 0,
                byRes1 = 0,
                byVideoCodingType = 0,
                dwDisplayBufNum = 1,
                byNPQMode = 0,
                byRecvMetaData = 0,
                byDataType = 0,
                byRes = new byte[213]
            };

            // Defaults for the success log, overwritten with the combination that actually opened.
            var actualChannel = preview.lChannel;
            var actualLink = preview.dwLinkMode;
            var actualBlocked = preview.bBlocked;
            var realPlayError = 0;
            // One entry per attempt as channel/b<blocked>/l<link>, e.g. "2/b1/l0", joined into the
            // failure log.
            var attemptSummary = new List<string>(channelCandidates.Count * 3);
            // Each (blocked, link) profile runs through every channel candidate before the next
            // profile starts, so 8 candidates allow up to 24 RealPlay calls; the first
            // non-negative handle ends both loops.
            var profiles = new[]
            {
                (blocked: 1u, link: 0u),
                (blocked: 0u, link: 0u),
                (blocked: 0u, link: 1u)
            };

            foreach (var profile in profiles)
            {
                preview.bBlocked = profile.blocked;
                preview.dwLinkMode = profile.link;

                foreach (var candidateChannel in channelCandidates)
                {
                    preview.lChannel = candidateChannel;
                    attemptSummary.Add($"{candidateChannel}/b{profile.blocked}/l{profile.link}");
                    _realPlayHandle = Native.NET_DVR_RealPlay_V40_WithCallback(
                        _userId,
                        ref preview,
                        _realDataCallback,
                        IntPtr.Zero);
                    if (_realPlayHandle >= 0)
                    {
                        actualChannel = candidateChannel;
                        actualLink = profile.link;
                        actualBlocked = profile.blocked;
                        break;
                    }

                    // Overwritten on each failure, so only the last attempt's code reaches the
                    // log.
                    realPlayError = Native.NET_DVR_GetLastError();
                }

                if (_realPlayHandle >= 0)
                {
                    break;
                }
            }

            if (_realPlayHandle < 0)
            {
                var attempted = string.Join(",", attemptSummary);
                _log.Warn(
                    $"Hik realplay failed (host={host}, channel={cameraNo}, tried=[{attempted}], code={realPlayError}).");

                // Logs out so the instance never keeps a login without a stream; exceptions from
                // the native call are swallowed so the ids are still reset.
                try
                {
                    Native.NET_DVR_Logout(_userId);
                }
                catch
                {
                }

                _userId = -1;
                _realPlayHandle = -1;
                return false;
            }

            // Logs which channel opened when it differs from the request, e.g. requested 2 but
            // channel 6 worked.
            if (actualChannel != cameraNo)
            {
                _log.Info(
                    $"Hik RealPlay started with channel fallback (host={host}, requested={cameraNo}, actual={actualChannel}, blocked={actualBlocked}, link={actualLink}).");
            }
            else
            {
                _log.Info($"Hik RealPlay started (host={host}, channel={cameraNo}, blocked={actualBlocked}, link={actualLink}).");
            }

            return true;
        }
    }

    /// <summary>
    /// True only while both the login and the stream are open; reading under _sync waits out any
    /// Start or Stop in progress.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            if (_disposed)
            {
                return false;
            }

            lock (_sync)
            {
                return _userId >= 0 && _realPlayHandle >= 0;
            }
        }
    }

    /// <summary>
    /// Gives the time since the last data callback, but only while a stream is open and at least
    /// one callback has arrived since Start; otherwise it returns false with a zero span. For
    /// example, data last seen 3 s ago yields 3 s.
    /// </summary>
    public bool TryGetDataSilence(out TimeSpan silence)
    {
        silence = TimeSpan.Zero;
        if (_disposed)
        {
            return false;
        }

        lock (_sync)
        {
            if (_userId < 0 || _realPlayHandle < 0 || !_hasDataSinceStart)
            {
                return false;
            }
        }

        // A value of 0 means StopLocked cleared the clock after the check above.
        var lastTicks = Interlocked.Read(ref _lastDataUtcTicks);
        if (lastTicks <= 0)
        {
            return false;
        }

        // If the system clock stepped backwards the age would be negative, so it is clamped to
        // zero.
        var ageTicks = DateTime.UtcNow.Ticks - lastTicks;
        if (ageTicks < 0)
        {
            ageTicks = 0;
        }

        silence = TimeSpan.FromTicks(ageTicks);
        return true;
    }

    /// <summary>
    /// Called on an SDK thread for each chunk of stream data. Zero-length buffers are ignored
    /// unless the data type is 1.
    /// </summary>
    private void OnRealData(int realHandle, uint dataType, IntPtr buffer, uint bufferSize, IntPtr user)
    {
        if (_disposed || realHandle < 0)
        {
            return;
        }

        if (bufferSize == 0 && dataType != 1)
        {
            return;
        }

        // The callback never waits for _sync: a Stop, Dispose or Start holding it waits in
        // NET_DVR_StopRealPlay for this callback to return, so waiting here would deadlock. While
        // _sync is held elsewhere this data is dropped; the next callback stamps the clock.
        if (!Monitor.TryEnter(_sync))
        {
            return;
        }

        try
        {
            // Ignores callbacks for any handle other than the current one, such as a late call
            // from a stream that StopLocked has already stopped.
            if (_realPlayHandle < 0 || _realPlayHandle != realHandle)
            {
                return;
            }

            _hasDataSinceStart = true;
            Interlocked.Exchange(ref _lastDataUtcTicks, DateTime.UtcNow.Ticks);
        }
        finally
        {
            Monitor.Exit(_sync);
        }
    }

    /// <summary>
    /// Builds an ordered list of channel numbers for Start to try, with no duplicates and no
    /// non-positive numbers. The requested number comes first, then mappings into the device's
    /// analog and digital ranges, then a scan from 1, then the digital range, then the x100 forms.
    /// Example: request 2, analog start 1 and count 4, digital start 5 and count 2, no caller count
    /// gives [2, 6, 1, 3, 4, 5, 201, 202].
    /// </summary>
    private static IReadOnlyList<int> BuildChannelCandidates(
        int requestedCameraNo,
        int? nvrChannelCount,
        Native.NET_DVR_DEVICEINFO_V40 deviceInfo)
    {
        var candidates = new List<int>();
        var dedup = new HashSet<int>();

        // The set drops repeats, so each channel keeps the position where it was first added.
        void AddCandidate(List<int> target, HashSet<int> dedupSet, int channel)
        {
            if (channel <= 0)
            {
                return;
            }

            if (dedupSet.Add(channel))
            {
                target.Add(channel);
            }
        }

        AddCandidate(candidates, dedup, requestedCameraNo);

        var v30 = deviceInfo.struDeviceV30;
        // A start channel of 0 is treated as 1.
        var analogStart = v30.byStartChan <= 0 ? 1 : v30.byStartChan;
        var analogCount = Math.Max(0, (int)v30.byChanNum);
        var digitalStart = (int)v30.byStartDChan;
        // The digital count combines a low byte and a high byte: 4 and 1 give 4 + 256 = 260.
        var digitalCount = Math.Max(0, v30.byIPChanNum + (v30.byHighDChanNum * 256));

        // When digital channels are reported without a start, they are assumed to follow the
        // analog block: analog 1..4 gives a digital start of 5, and with no analog channels the
        // start is 1.
        if (digitalCount > 0 && digitalStart <= 0)
        {
            digitalStart = analogCount > 0 ? analogStart + analogCount : 1;
        }

        var inferredCount = analogCount + digitalCount;
        // The scan size comes from the caller's count first, then the device total, then the
        // requested number, and is clamped to 1..256.
        var channelHint = nvrChannelCount.GetValueOrDefault();
        if (channelHint <= 0)
        {
            channelHint = inferredCount;
        }

        if (channelHint <= 0)
        {
            channelHint = requestedCameraNo;
        }

        channelHint = Math.Clamp(channelHint, 1, 256);

        // Offsets the request into the analog range, e.g. analog start 1 and camera 3 give 3.
        AddCandidate(candidates, dedup, analogStart + requestedCameraNo - 1);

        if (digitalStart > 0)
        {
            AddCandidate(candidates, dedup, digitalStart + requestedCameraNo - 1);
        }

        if (analogCount > 0)
        {
            // Counts past the analog block: analog start 1, count 4 and camera 2 give 6.
            AddCandidate(candidates, dedup, analogStart + analogCount + requestedCameraNo - 1);
        }

        if (analogCount > 0 && requestedCameraNo <= analogCount)
        {
            AddCandidate(candidates, dedup, analogStart + requestedCameraNo - 1);
        }

        if (digitalCount > 0 && digitalStart > 0 && requestedCameraNo <= digitalCount)
        {
            AddCandidate(candidates, dedup, digitalStart + requestedCameraNo - 1);
        }

        if (analogCount > 0 && digitalCount > 0 && digitalStart > 0 &&
            requestedCameraNo > analogCount && requestedCameraNo <= analogCount + digitalCount)
        {
            // Maps a request beyond the analog count into the digital range: analog count 4,
            // digital start 9 and camera 6 give 9 + 6 - 4 - 1 = 10.
            AddCandidate(candidates, dedup, digitalStart + requestedCameraNo - analogCount - 1);
        }

        if (digitalStart <= 0 && digitalCount > 0)
        {
            AddCandidate(candidates, dedup, 0x20 + requestedCameraNo);
        }

        // Tries every channel from 1 up to the hint, capped at 128 even when the hint is up to
        // 256.
        var scanCount = Math.Clamp(channelHint, 1, 128);
        for (var ch = 1; ch <= scanCount; ch++)
        {
            AddCandidate(candidates, dedup, ch);
        }

        // Covers the digital range from its start, at most 128 entries.
        if (digitalCount > 0 && digitalStart > 0)
        {
            var scanDigitalCount = Math.Clamp(digitalCount, 1, 128);
            for (var ch = 1; ch <= scanDigitalCount; ch++)
            {
                AddCandidate(candidates, dedup, digitalStart + ch - 1);
            }
        }

        // Hikvision NVR lane mapping fallback: requestedLane=01 -> channel=101.
        if (requestedCameraNo < 100)
        {
            // Both the ...01 and ...02 forms are added, e.g. 3 gives 301 and 302.
            AddCandidate(candidates, dedup, requestedCameraNo * 100 + 1);
            AddCandidate(candidates, dedup, requestedCameraNo * 100 + 2);
        }

        return candidates;
    }

    /// <summary>
    /// Does nothing after Dispose; otherwise it takes _sync and tears down the stream and login.
    /// </summary>
    public void Stop()
    {
        if (_disposed)
        {
            return;
        }

        lock (_sync)
        {
            StopLocked();
        }
    }

    /// <summary>
    /// The caller must hold _sync. The stream is stopped before the login it was opened under is
    /// logged out. The data flag and clock are cleared so TryGetDataSilence returns false, and
    /// native exceptions are swallowed so both ids always end at -1.
    /// </summary>
    private void StopLocked()
    {
        if (_realPlayHandle >= 0)
        {
            try
            {
                Native.NET_DVR_StopRealPlay(_realPlayHandle);
            }
            catch
            {
            }

            _realPlayHandle = -1;
        }

        _hasDataSinceStart = false;
        Interlocked.Exchange(ref _lastDataUtcTicks, 0);

        if (_userId >= 0)
        {
            try
            {
                Native.NET_DVR_Logout(_userId);
            }
            catch
            {
            }

            _userId = -1;
        }
    }

    /// <summary>
    /// Stop runs before _disposed is set because Stop returns early once _disposed is true, so the
    /// reverse order would skip teardown. A second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Stop();
        _disposed = true;
    }

    /// <summary>
    /// A success is cached for the whole process; a failure is logged and not cached.
    /// </summary>
    private static bool EnsureSdkInitialized(LogDispatcher log)
    {
        lock (SdkSync)
        {
            if (_sdkInitialized)
            {
                return true;
            }

            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            // Search-path errors are ignored, and Init may still find the DLL through the default
            // search.
            try
            {
                PrepareNativeSearchPaths();
            }
            catch
            {
            }

            // A DLL that cannot be loaded surfaces here as an exception, which is logged rather
            // than thrown.
            try
            {
                _sdkInitialized = Native.NET_DVR_Init();
            }
            catch (Exception ex)
            {
                log.Warn("Hik SDK init failed: " + ex.Message);
                _sdkInitialized = false;
            }

            if (_sdkInitialized)
            {
                // Connect and reconnect settings are applied once, right after a successful init;
                // errors here do not undo the init.
                try
                {
                    Native.NET_DVR_SetConnectTime(5000, 1);
                    Native.NET_DVR_SetReconnect(10000, true);
                }
                catch
                {
                }

                return true;
            }

            var initError = 0;
            // Wrapped in try because it calls into the same DLL whose loading may be what failed.
            try
            {
                initError = Native.NET_DVR_GetLastError();
            }
            catch
            {
            }

            log.Warn($"Hik SDK initialization failed (code={initError}).");
            return false;
        }
    }

    /// <summary>
    /// Looks for SDK folders under the application directory in priority order (sdk\libhik, libhik,
    /// the base directory), plus HCNetSDKCom and ClientDemoDll inside each, and prepends the ones
    /// that exist to this process's PATH. For example, if only libhik exists and contains
    /// HCNetSDKCom, PATH becomes "…\libhik;…\libhik\HCNetSDKCom;" followed by the old value.
    /// </summary>
    private static void PrepareNativeSearchPaths()
    {
        var baseDir = AppContext.BaseDirectory;
        var candidates = new[]
        {
            System.IO.Path.Combine(baseDir, "sdk", "libhik"),
            System.IO.Path.Combine(baseDir, "libhik"),
            baseDir
        };

        var existing = new List<string>();
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            if (!System.IO.Directory.Exists(candidate))
            {
                continue;
            }

            existing.Add(candidate);

            var com = System.IO.Path.Combine(candidate, "HCNetSDKCom");
            if (System.IO.Directory.Exists(com))
            {
                existing.Add(com);
            }

            var clientDemo = System.IO.Path.Combine(candidate, "ClientDemoDll");
            if (System.IO.Directory.Exists(clientDemo))
            {
                existing.Add(clientDemo);
            }
        }

        if (existing.Count == 0)
        {
            return;
        }

        var currentPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // PATH entries are compared case-insensitively after trimming, so folders already present
        // are not added again.
        var segments = new HashSet<string>(
            currentPath.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);

        var prepend = new List<string>();
        foreach (var item in existing)
        {
            if (segments.Add(item))
            {
                prepend.Add(item);
            }
        }

        if (prepend.Count > 0)
        {
            var newPath = string.IsNullOrWhiteSpace(currentPath)
                ? string.Join(";", prepend)
                : string.Join(";", prepend) + ";" + currentPath;
            Environment.SetEnvironmentVariable("PATH", newPath);
        }

        // Points the DLL loader at the highest-priority existing folder.
        Native.SetDllDirectory(existing[0]);
    }

    /// <summary>
    /// P/Invoke declarations for the SDK and kernel32. Struct fields are laid out sequentially to
    /// mirror the native structs, and every ByValArray must be allocated at its SizeConst length
    /// before marshalling.
    /// </summary>
    private static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct NET_DVR_DEVICEINFO_V30
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
            public byte[] sSerialNumber;
            public byte byAlarmInPortNum;
            public byte byAlarmOutPortNum;
            public byte byDiskNum;
            public byte byDVRType;
            public byte byChanNum;
            public byte byStartChan;
            public byte byAudioChanNum;
            public byte byIPChanNum;
            public byte byZeroChanNum;
            public byte byMainProto;
            public byte bySubProto;
            public byte bySupport;
            public byte bySupport1;
            public byte bySupport2;
            public ushort wDevType;
            public byte bySupport3;
            public byte byMultiStreamProto;
            public byte byStartDChan;
            public byte byStartDTalkChan;
            public byte byHighDChanNum;
            public byte bySupport4;
            public byte byLanguageType;
            public byte byVoiceInChanNum;
            public byte byStartVoiceInChanNo;
            public byte bySupport5;
            public byte bySupport6;
            public byte byMirrorChanNum;
            public ushort wStartMirrorChanNo;
            public byte bySupport7;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] byRes2;

            /// <summary>
            /// Allocates both fixed arrays at their declared lengths.
            /// </summary>
            public static NET_DVR_DEVICEINFO_V30 Create()
            {
                return new NET_DVR_DEVICEINFO_V30
                {
                    sSerialNumber = new byte[48],
                    byRes2 = new byte[2]
                };
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct NET_DVR_DEVICEINFO_V40
        {
            public NET_DVR_DEVICEINFO_V30 struDeviceV30;
            public byte bySupportLock;
            public byte byRetryLoginTime;
            public byte byPasswordLevel;
            public byte byProxyType;
            public uint dwSurplusLockTime;
            public byte byCharEncodeType;
            public byte bySupportDev5;
            public byte bySupport;
            public byte byLoginMode;
            public uint dwOEMCode;
            public int iResidualValidity;
            public byte byResidualValidity;
            public byte bySingleStartDTalkChan;
            public byte bySingleDTalkChanNums;
            public byte byPassWordResetLevel;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] byRes2;
            public uint dwStaicAbility;
            public byte bySupportStreamEncrypt;
            public byte byMarketType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 238)]
            public byte[] byRes3;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct NET_DVR_PREVIEWINFO
        {
            public int lChannel;
            public uint dwStreamType;
            public uint dwLinkMode;
            public IntPtr hPlayWnd;
            public uint bBlocked;
            public uint bPassbackRecord;
            public byte byPreviewMode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] byStreamID;
            public byte byProtoType;
            public byte byRes1;
            public byte byVideoCodingType;
            public uint dwDisplayBufNum;
            public byte byNPQMode;
            public byte byRecvMetaData;
            public byte byDataType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 213)]
            public byte[] byRes;
        }

        /// <summary>
        /// Strings are marshalled as ANSI into fixed-size inline buffers of the stated lengths.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct NET_DVR_USER_LOGIN_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
            public string sDeviceAddress;
            public byte byUseTransport;
            public ushort wPort;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string sUserName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string sPassword;
            public IntPtr cbLoginResult;
            public IntPtr pUser;
            public uint bUseAsynLogin;
            public byte byProxyType;
            public byte byUseUTCTime;
            public byte byLoginMode;
            public byte byHttps;
            public int iProxyID;
            public byte byVerifyMode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 119)]
            public byte[] byRes2;
        }

        /// <summary>
        /// StdCall to match the SDK's calling convention; OnRealData has this signature.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void REALDATACALLBACK(
            int lRealHandle,
            uint dwDataType,
            IntPtr pBuffer,
            uint dwBufSize,
            IntPtr pUser);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDllDirectory(string lpPathName);

        [DllImport("HCNetSDK.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern bool NET_DVR_Init();

        [DllImport("HCNetSDK.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void NET_DVR_SetConnectTime(uint dwWaitTime, uint dwTryTimes);

        [DllImport("HCNetSDK.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void NET_DVR_SetReconnect(uint dwInterval, bool bEnableRecon);

        [DllImport("HCNetSDK.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int NET_DVR_GetLastError();

        [DllImport("HCNetSDK.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int NET_DVR_Login_V40(
            ref NET_DVR_USER_LOGIN_INFO pLoginInfo,
            ref NET_DVR_DEVICEINFO_V40 lpDeviceInfo);

        [DllImport("HCNetSDK.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern bool NET_DVR_Logout(int lUserID);

        [DllImport("HCNetSDK.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int NET_DVR_RealPlay_V40(
            int lUserID,
            ref NET_DVR_PREVIEWINFO lpPreviewInfo,
            IntPtr fRealDataCallBack_V30,
            IntPtr pUser);

        /// <summary>
        /// The same native entry point as NET_DVR_RealPlay_V40, but it takes a managed delegate
        /// that is marshalled to a function pointer.
        /// </summary>
        [DllImport("HCNetSDK.dll", EntryPoint = "NET_DVR_RealPlay_V40", CallingConvention = CallingConvention.StdCall)]
        public static extern int NET_DVR_RealPlay_V40_WithCallback(
            int lUserID,
            ref NET_DVR_PREVIEWINFO lpPreviewInfo,
            REALDATACALLBACK fRealDataCallBack_V30,
            IntPtr pUser);

        [DllImport("HCNetSDK.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern bool NET_DVR_StopRealPlay(int lRealHandle);
    }
}
