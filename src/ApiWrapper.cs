/*
 * Binds the native oscar library's C functions for the wrapper classes. Native objects are named
 * by uint handles that creation calls write back through a ref uint, and matching Destroy calls
 * release them. Asynchronous operations take a Cdecl callback plus an IntPtr context and write an
 * operation or export handle, which oscarCancelOp or oscarCancelExport take. Timestamps cross as
 * ulong oscar milliseconds, and every string parameter is marshaled as an ANSI char*.
 */
using ApiDefs;
using System;
using System.Runtime.InteropServices;

namespace CysaRio;

/// <summary>
/// The native oscar library's entry points. Each returns 0 on success and a nonzero code on failure.
/// </summary>
internal static class ApiWrapper
{
    /// <summary>
    /// The runtime resolves this name at the first call, adding the platform's library prefix and
    /// extension when it probes.
    /// </summary>
    const string Lib = "oscar";
    /// <summary>
    /// Must match the Cdecl delegates in ApiDefs and the native exports; on 32-bit x86 a mismatch
    /// corrupts the stack.
    /// </summary>
    const CallingConvention Conv = CallingConvention.Cdecl;

    // Context
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarSetLogCallback(OscarLogCallback callback, IntPtr context);
    [DllImport(Lib, CallingConvention = Conv, CharSet = CharSet.Ansi)] public static extern int oscarSetLogLevel(string category, int level);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarInitContext(ref uint contextHandle);
    /// <summary>
    /// Runs the context's loop on the calling thread. The tests show the managed Run blocking until
    /// Stop is called from another thread, so Run is started on a dedicated thread.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarRun(uint contextHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarStop(uint contextHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarDestroyContext(uint contextHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarCancelOp(uint opHandle);

    // Connections
    [DllImport(Lib, CallingConvention = Conv, CharSet = CharSet.Ansi)]
    public static extern int oscarCreateCloudSession(uint contextHandle, string cloudUrl, string stunServer, string companyId, string userName, string password, ref uint cloudSessionHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarDestroyCloudSession(uint cloudSessionHandle);
    [DllImport(Lib, CallingConvention = Conv, CharSet = CharSet.Ansi)]
    public static extern int oscarStartConnectDvr(uint contextHandle, string hostName, string userName, string password, int httpPort, int httpsPort, OscarConnectDvrCallback callback, IntPtr context, ref uint opHandle);
    [DllImport(Lib, CallingConvention = Conv, CharSet = CharSet.Ansi)]
    public static extern int oscarStartConnectCloudDvr(uint cloudSessionHandle, string companyId, string deviceId, OscarConnectDvrCallback callback, IntPtr context, ref uint opHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarDestroyDvrConnection(uint dvrHandle);

    // Recorder
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarGetCameraInfo(uint dvrHandle, ref IntPtr cameraInfo, ref int count);
    /// <summary>
    /// Releases the array that oscarGetCameraInfo wrote to cameraInfo. The managed camera and
    /// StreamDefinitions copies are built before this call.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarFreeCameraInfo(IntPtr cameraInfo);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarRefreshDvrInfo(uint dvrHandle, OscarCallback callback, IntPtr context, ref uint opHandle);
    [DllImport(Lib, CallingConvention = Conv, CharSet = CharSet.Ansi)]
    public static extern int oscarPanTilt(uint dvrHandle, string cameraId, double pan, double tilt, OscarCallback callback, IntPtr context, ref uint opHandle);
    [DllImport(Lib, CallingConvention = Conv, CharSet = CharSet.Ansi)]
    public static extern int oscarZoom(uint dvrHandle, string cameraId, double zoom, OscarCallback callback, IntPtr context, ref uint opHandle);
    [DllImport(Lib, CallingConvention = Conv, CharSet = CharSet.Ansi)]
    public static extern int oscarStartExport(uint dvrHandle, string cameraId, OscarStreamType streamType, ulong startTime, long duration, IntPtr options, OscarExportCallback callback, IntPtr context, ref uint exportHandle);
    /// <summary>
    /// In the tests a cancelled export's task ends with OperationCanceledException, and a new
    /// export can then start.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarCancelExport(uint exportHandle);
    [DllImport(Lib, CallingConvention = Conv, CharSet = CharSet.Ansi)]
    public static extern int oscarExportImage(uint dvrHandle, string cameraId, OscarStreamType streamType, ulong startTime, int width, int height, OscarExportImageCallback callback, IntPtr context, ref uint exportHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarGetSystemTime(uint dvrHandle, OscarTimeCallback callback, IntPtr context, ref uint opHandle);
    /// <summary>
    /// The two converters map oscar milliseconds in opposite directions between UTC and the
    /// recorder's clock; the tests see a one-hour shift each way.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarConvertToDvrTime(uint dvrHandle, ulong utcTime, ref ulong dvrTime);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarConvertToUtcTime(uint dvrHandle, ulong dvrTime, ref ulong utcTime);

    // Audio to cameras
    [DllImport(Lib, CallingConvention = Conv, CharSet = CharSet.Ansi)]
    public static extern int oscarCreateAudioStreamer(uint dvrHandle, string[] cameraIds, uint cameraCount, OscarCodecType codec, uint sampleRate, OscarCallback onError, IntPtr context, ref uint streamerHandle);
    /// <summary>
    /// The byte[] is pinned only for the duration of the call, and size must not exceed data.Length
    /// because native code reads size bytes from it.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarSendAudioSample(uint streamerHandle, ulong timestamp, byte[] data, uint size);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarDestroyAudioStreamer(uint streamerHandle);

    // Streams
    [DllImport(Lib, CallingConvention = Conv, CharSet = CharSet.Ansi)]
    public static extern int oscarCreateStream(uint dvrHandle, string cameraId, OscarStreamType streamType, ref uint streamHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarDestroyStream(uint streamHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarSetVideoStatusCallback(uint streamHandle, OscarVideoStatusCallback callback, IntPtr context);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarGetStreamInfo(uint streamHandle, ref OscarStreamInfo streamInfo);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarGetCurrentFrameInfo(uint streamHandle, ref OscarFrameInfo frameInfo);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarGetStreamError(uint streamHandle, ref OscarStreamError error);
    /// <summary>
    /// enable is an int flag. On a camera without audio, the tests see enabling refused and
    /// StreamNoAudio reported.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarEnableAudio(uint streamHandle, int enable);
    /// <summary>
    /// Native code calls this delegate later through a function pointer, so the managed instance
    /// must stay reachable for as long as it may be called.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarEnableUserAudio(uint streamHandle, OscarAudioDataCallback callback, IntPtr context);
    /// <summary>
    /// While user rendering is on, the tests see Render leave the pane's pixels at 0.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarEnableUserRendering(uint streamHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarDisableUserRendering(uint streamHandle);

    // Players
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarCreatePlayer(uint contextHandle, ref uint playerHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarDestroyPlayer(uint playerHandle);
    /// <summary>
    /// In the tests, adding the same stream twice or removing a stream that was never added is
    /// refused.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarAddStream(uint playerHandle, uint streamHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarRemoveStream(uint playerHandle, uint streamHandle);
    /// <summary>
    /// Refused while the player has no stream. Pause is refused until playback starts, and Resume
    /// is refused unless the player is paused.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarStartLive(uint playerHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarStartRecorded(uint playerHandle, ulong startTime);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarGetPlaybackTime(uint playerHandle, ref ulong playbackTime);
    /// <summary>
    /// Negative speeds play backwards. The tests accept 32 and -4 but refuse 32.5 and -33, and a
    /// refused value leaves the speed unchanged.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarSetSpeed(uint playerHandle, double speed);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarGetSpeed(uint playerHandle, ref double speed);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarPause(uint playerHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarResume(uint playerHandle);

    // Render surfaces and panes
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarCreateRenderSurface(uint contextHandle, IntPtr wndHandle, int width, int height, ref uint surfaceHandle);
    /// <summary>
    /// Has no window: its pixels are read through oscarGetRenderTarget as 32-bit values, width*4
    /// bytes per row.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarCreateIndirectRenderSurface(uint contextHandle, int width, int height, ref uint surfaceHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarDestroyRenderSurface(uint surfaceHandle);
    /// <summary>
    /// For a window surface this returns the window handle the surface was created with; a zero
    /// handle is refused at creation.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarGetRenderTarget(uint surfaceHandle, out IntPtr renderTarget);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarDrawRenderSurface(uint surfaceHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarResizeRenderSurface(uint surfaceHandle, int width, int height);
    /// <summary>
    /// Locking twice, or unlocking without a lock, is refused. The tests hold the lock across
    /// Render and the pixel reads.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarLockRenderSurface(uint surfaceHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarUnlockRenderSurface(uint surfaceHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarCreateRenderPane(uint surfaceHandle, ref RECT paneRect, ref uint paneHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarDestroyRenderPane(uint paneHandle);
    /// <summary>
    /// A rectangle with left &gt; right or top &gt; bottom is refused, and the pane keeps its
    /// previous rectangle.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarMoveRenderPane(uint paneHandle, ref RECT paneRect);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarAttachStreamToPane(uint paneHandle, uint streamHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarDetachPane(uint paneHandle);
    /// <summary>
    /// Fails once the pane is detached or its stream is destroyed.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarGetPaneStream(uint paneHandle, ref uint streamHandle);
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarGetPaneFillMode(uint paneHandle, ref OscarFillMode fillMode);
    /// <summary>
    /// Values outside OscarFillMode are refused, and the mode stays as it was.
    /// </summary>
    [DllImport(Lib, CallingConvention = Conv)] public static extern int oscarSetPaneFillMode(uint paneHandle, OscarFillMode fillMode);
}
