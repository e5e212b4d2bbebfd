/*
 * Declares the values and records that cross the native boundary. The enums carry explicit numbers
 * that must match the native ints, the sequential structs are filled by or passed to native calls,
 * and the Cdecl delegate types carry asynchronous results, log lines, status changes and audio.
 * Each delegate's first parameter is the IntPtr context supplied when the callback was handed
 * over.
 */
using System;
using System.Runtime.InteropServices;

namespace ApiDefs;

/// <summary>
/// Types shared with the native oscar library. Structs follow its C layout: strings are char*
/// and bools are 4-byte ints.
/// </summary>
public enum OscarStreamType
{
    Primary = 0,
    Secondary = 1,
}

public enum OscarCodecType
{
    PCM_S16LE = 0,
}

public enum OscarMediaStatus
{
    Stopped = 0,
    Playing = 1,
    Paused = 2,
}

public enum OscarStreamError
{
    StreamNoError = 0,
    StreamUnknownError = 1,
    StreamNoAudio = 2,
}

public enum OscarFillMode
{
    Original = 0,
    Stretch = 1,
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct OscarCameraInfo
{
    public string id;
    public string name;
    public string ipAddress;
    public int integrationId;
    public string manufacturer;
    public string model;
    /// <summary>
    /// UnmanagedType.Bool marshals each flag as a 4-byte int, so the offsets of later fields line
    /// up with the native struct; a 1-byte bool would shift every field after it.
    /// </summary>
    [MarshalAs(UnmanagedType.Bool)] public bool audio;
    public string accessUrl;
    [MarshalAs(UnmanagedType.Bool)] public bool ptzEnabled;
    [MarshalAs(UnmanagedType.Bool)] public bool afzEnabled;
    [MarshalAs(UnmanagedType.Bool)] public bool focusEnabled;
    [MarshalAs(UnmanagedType.Bool)] public bool hiddenEnabled;
    [MarshalAs(UnmanagedType.Bool)] public bool motionDetection;
    public string protocol;
    public string status;
    public int numStreams;
    /// <summary>Points at numStreams contiguous <see cref="StreamInfo"/> records.</summary>
    public IntPtr streamInfo;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct StreamInfo
{
    public int type;
    public string name;
    public string rtspUrl;
}

[StructLayout(LayoutKind.Sequential)]
public struct OscarStreamInfo
{
    public OscarStreamType type;
    public int width;
    public int height;
    public double frameRate;
}

[StructLayout(LayoutKind.Sequential)]
public struct OscarFrameInfo
{
    /// <summary>Oscar timestamp: milliseconds since 1970-01-01.</summary>
    public ulong timestamp;
    public int width;
    public int height;
}

[StructLayout(LayoutKind.Sequential)]
public struct OscarExportOptions
{
    /// <summary>
    /// Each field is an int: a true argument to StartExport arrives here as 1, and quality passes
    /// through unchanged, as includeAudio=1 and quality=80 in the export header read back by the
    /// tests show.
    /// </summary>
    public int includeAudio;
    public int limitResolution;
    public int quality;
}

[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    public int left;
    public int top;
    /// <summary>
    /// right and bottom are exclusive. A pane from left 10 to right 30 covers columns 10 through
    /// 29, a width of 20.
    /// </summary>
    public int right;
    public int bottom;
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OscarCallback(IntPtr context, int result);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OscarConnectDvrCallback(IntPtr context, int result, uint dvrHandle);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OscarTimeCallback(IntPtr context, int result, ulong systemTime);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OscarExportCallback(IntPtr context, int result, int finished, IntPtr data, int size);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OscarExportImageCallback(IntPtr context, int result, int finished, IntPtr data, int size);

/// <summary>
/// CharSet.Ansi makes the marshaller convert the native char* message into a managed string on each
/// call.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
public delegate void OscarLogCallback(IntPtr context, int level, string message);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OscarVideoStatusCallback(IntPtr context, int status);

/// <summary>
/// data holds size bytes, which the tests copy out with Marshal.Copy inside the callback. The
/// delegate instance must stay reachable while native code can call it, as GC.KeepAlive ensures
/// there.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void OscarAudioDataCallback(IntPtr context, ulong timestamp, IntPtr data, int size);
