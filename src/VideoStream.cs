using System;
using System.Runtime.InteropServices;

namespace CysaRio;

/// <summary>
/// Represents an OSCAR video stream instance with an associated handle.
/// </summary>
public class VideoStream : DisposableBase
{
    #region public properties
    /// <summary>
    /// Recorded before the native call, so it is set even when creation then throws.
    /// </summary>
    public ApiDefs.OscarStreamType StreamType { get; private set; }
    #endregion

    #region private members
    /// <summary>
    /// Not readonly because disposal sets it to 0. That zero is the marker that the stream has
    /// already been destroyed.
    /// </summary>
    private uint streamHandle;
    private GCHandle gcHandleStreamHandle;
    private bool audioEnabled;
    private bool userRendering;
    private readonly ApiDefs.OscarVideoStatusCallback videoStatusDelegate;
    private GCHandle gcHandleThis;
    #endregion
    /// <summary>
    /// Initializes a new instance of the VideoStream class.
    /// </summary>
    /// <param name="oscarDvrHandle">Handle to an OSCAR Dvr stream.</param>
    /// <param name="cameraId">Stream ID of the camera.</param>
    /// <param name="streamType">One of the available stream type of the camera.</param>
    /// <exception cref="ApiException">Thrown when the API call to get the stream target fails.</exception>
    internal VideoStream(uint oscarDvrHandle, string cameraId, ApiDefs.OscarStreamType streamType)
    {
        this.StreamType = streamType;
        
        // The handle is filled in by the native call. The GCHandle below is allocated before the
        // return code is checked, so the failure path frees it.
        int r = ApiWrapper.oscarCreateStream(oscarDvrHandle, cameraId, streamType, ref streamHandle);
        gcHandleStreamHandle = GCHandle.Alloc(streamHandle);
        if (r != 0)
        {
            gcHandleStreamHandle.Free();
            throw new ApiException(r, "ApiWrapper.oscarCreateStream Failed");
        }

        // The delegate is kept in a field so it stays reachable for as long as this object. The
        // native library holds only the function pointer, and a collected delegate would leave it
        // calling into freed code.
        videoStatusDelegate = OscarVideoStatusCallback;
        // The GCHandle keeps this instance alive until it is disposed and supplies the context
        // pointer that the native side passes back.
        gcHandleThis = GCHandle.Alloc(this);
        // The return code of this registration is not checked, so a failed registration goes
        // unreported.
        ApiWrapper.oscarSetVideoStatusCallback(streamHandle, videoStatusDelegate, GCHandle.ToIntPtr(gcHandleThis));
    }
    
    /// <summary>
    /// The context argument is ignored because this callback is an instance method that already
    /// knows its stream. The raw status int is cast straight to OscarMediaStatus.
    /// </summary>
    private void OscarVideoStatusCallback(IntPtr context, int status)
    {
        // Raise event instead of delegate.
        VideoStatusCallback?.Invoke(this, (ApiDefs.OscarMediaStatus)status);
    }

    /// <summary>
    /// Calls the API to get various information about current stream.
    /// </summary>
    /// <returns><see cref="ApiDefs.OscarStreamInfo"/> contains various information about current stream.</returns>
    /// <exception cref="ApiException">Thrown when the API call to get stream info fails.</exception>
    public ApiDefs.OscarStreamInfo GetStreamInfo()
    {
        ApiDefs.OscarStreamInfo streamInfo = default;
        int r = ApiWrapper.oscarGetStreamInfo(streamHandle, ref streamInfo);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarGetStreamInfo Failed");
        }
        
        return streamInfo;
    }

    /// <summary>
    /// Calls the API to get current frame information.
    /// </summary>
    /// <returns><see cref="ApiDefs.OscarFrameInfo"/> for current frame.</returns>
    /// <exception cref="ApiException">Thrown when the API call to get video frame info fails.</exception>
    public ApiDefs.OscarFrameInfo GetCurrentFrameInfo()
    {
        ApiDefs.OscarFrameInfo frameInfo = default;
        int r = ApiWrapper.oscarGetCurrentFrameInfo(streamHandle, ref frameInfo);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarGetCurrentFrameInfo Failed");
        }

        return frameInfo;
    }

    /// <summary>
    /// Calls the API to get the last known stream error.
    /// </summary>
    /// <returns>Last known stream error.</returns>
    /// <exception cref="ApiException">Thrown when the API call to get stream error fails.</exception>
    public ApiDefs.OscarStreamError GetStreamError()
    {
        ApiDefs.OscarStreamError err = ApiDefs.OscarStreamError.StreamUnknownError;
        int r = ApiWrapper.oscarGetStreamError(streamHandle, ref err);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarGetVideoError Failed");
        }
        return err;
    }

    /// <summary>
    /// Event handler for receiving the callback notifications related to status for video rendering.
    /// </summary>
    /// <param name="context">The <see cref="VideoStream"/> that was passed as state to the internal callback.</param>
    /// <param name="status">One of <see cref="ApiDefs.OscarMediaStatus"/> indicating video status.</param>
    public event EventHandler<ApiDefs.OscarMediaStatus> VideoStatusCallback;

    /// <summary>
    /// Calls the API to enable/disable audio rendering.
    /// By Default audio rendering is disabled.
    /// (WARNING: Enabling audio rendering causes video sensitivity to audio sample rate changes.
    /// Enable audio at your own risk.)
    /// </summary>
    /// <param name="audioEnabled">Enable audio if set to true, otherwise disable audio.</param>
    /// <exception cref="ApiException">Thrown when the API call to enable/disable audio rendering fails.</exception>
    public bool AudioEnabled
    {
        get => audioEnabled;
        set
        {
            // The native API takes an int flag, 1 for on and 0 for off. The cached value changes
            // only after a successful call.
            int r = ApiWrapper.oscarEnableAudio(streamHandle, value ? 1 : 0);
            if (r != 0)
            {
                throw new ApiException(r, "oscarEnableAudio failed");
            }

            this.audioEnabled = value;
        }
    }

    /// <summary>
    /// Calls the API to specify custom audio rendering input.
    /// </summary>
    /// <param name="callback">Instance of a callback with signature <see cref="ApiDefs.OscarAudioDataCallback"/>.</param>
    /// <param name="oscarDvr">The OscarDvr used to enable audio rendering.</param>
    /// <exception cref="ApiException">Thrown when the API call to Enable/Disable user audio renderers stream target fails.</exception>
    public void UserAudioRendering(ApiDefs.OscarAudioDataCallback callback, OscarDvr oscarDvr)
    {
        // The DVR handle is passed to the native call together with the callback.
        IntPtr dvrHandle = oscarDvr.GetDvrHandle();
        int r = ApiWrapper.oscarEnableUserAudio(streamHandle, callback, dvrHandle);
        if (r != 0)
        {
            throw new ApiException(r, "Failed to enable/disable user audio rendering");
        }
    }

    /// <summary>
    /// Calls the API to get/set user rendering mode.
    /// </summary>
    /// <param name="enable">Enable user rendering mode if set to true.</param>
    /// <exception cref="ApiException">Thrown when the API call to enable/disable user rendering mode fails.</exception>
    public bool UserRendering
    {
        get => userRendering;
        set
        {
            // Enabling and disabling are separate native entry points. The cached flag is updated
            // only when the chosen call succeeds.
            int r = value ? ApiWrapper.oscarEnableUserRendering(streamHandle) : ApiWrapper.oscarDisableUserRendering(streamHandle);
            if (r != 0)
            {
                throw new ApiException(r, "Failed to enable/disable user rendering");
            }
            this.userRendering = value;
        }
    }

    /// <summary>
    /// Calls the API to add video to a player.
    /// </summary>
    /// <param name="oscarPlayerHandle">Handle to the player that renders video from current video stream.</param>
    /// <exception cref="ApiException">Thrown when the API call to add video to a player fails.</exception>
    internal void AddStream(uint oscarPlayerHandle)
    {
        int r = ApiWrapper.oscarAddStream(oscarPlayerHandle, streamHandle);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarAddStream Failed");
        }
    }

    /// <summary>
    /// Calls the API to remove video from a player.
    /// </summary>
    /// <param name="oscarPlayerHandle">Handle to the player from which the video should be removed.</param>
    /// <exception cref="ApiException">Thrown when the API call to remove video from a player fails.</exception>
    internal void RemoveStream(uint oscarPlayerHandle)
    {
        int r = ApiWrapper.oscarRemoveStream(oscarPlayerHandle, streamHandle);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarRemoveStream Failed");
        }
    }

    /// <summary>
    /// Calls the API to attach a stream handle to a render pane.
    /// </summary>
    /// <param name="renderPaneHandle">Handle of the render pane to which the stream should be attached.</param>
    /// <exception cref="ApiException">Thrown when the API call to attach video stream target fails.</exception>
    internal void AttachStream(uint renderPaneHandle)
    {
        int r = ApiWrapper.oscarAttachStreamToPane(renderPaneHandle, streamHandle);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarAttachStreamToPane Failed");
        }
    }

    /// <summary>
    /// Calls the API to detach the video stream from a render pane.
    /// </summary>
    /// <param name="renderPaneHandle">Handle of the render pane to which the stream should be detached from.</param>
    /// <exception cref="ApiException">Thrown when the API call to detach video stream fails.</exception>
    internal void DetachStream(uint renderPaneHandle)
    {
        // Only the pane handle is passed, so this detaches whatever stream is attached to that
        // pane, not necessarily this one.
        int r = ApiWrapper.oscarDetachPane(renderPaneHandle);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarAttachStreamToPane Failed");
        }
    }

    /// <summary>
    /// Calls the API to destroy a stream.
    /// </summary>
    protected override void OnDisposeManagedResources()
    {
        // Zeroing the handle makes a repeated dispose a no-op, so the stream is destroyed and its
        // GCHandles freed only once.
        if (this.streamHandle != 0)
        {
            // The destroy result is not checked, so the handle is always cleared afterwards.
            ApiWrapper.oscarDestroyStream(streamHandle);
            streamHandle = 0;
            gcHandleStreamHandle.Free();
            gcHandleThis.Free();
        }
    }
}
