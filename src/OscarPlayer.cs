using System;

namespace CysaRio;

/// <summary>
/// Represents an OSCAR player instance with an associated handle.
/// </summary>
public class OscarPlayer : DisposableBase
{
    /// <summary>
    /// Set once by oscarCreatePlayer in the constructor and passed to every native player call for
    /// the life of this object.
    /// </summary>
    private readonly uint oscarPlayerHandle;
    
    /// <summary>
    /// Initializes a new instance of the OscarPlayer class.
    /// </summary>
    /// <param name="oscarContextHandle">Handle to an OSCAR context.</param>
    /// <exception cref="ApiException">Thrown when the API call to retrieve the player handle fails.</exception>
    internal OscarPlayer(uint oscarContextHandle)
    {
        // The handle is written through ref, which lets the readonly field be assigned here. Any
        // nonzero return code means failure, and no player object is produced.
        int r = ApiWrapper.oscarCreatePlayer(oscarContextHandle, ref oscarPlayerHandle);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarCreatePlayer Failed");
        }

        // Started becomes true only after a successful StartLive. StartRecorded does not change
        // it.
        Started = false;
    }

    #region public properties
    /// <summary>
    /// A flag to indicate whether the player started.
    /// Calling <see cref="StartLive"/> will set the flag to true.
    /// </summary>
    public bool Started { get; set; }
    #endregion
    
    /// <summary>
    /// Calls the API to destroy a player using its associated handle.
    /// </summary>
    /// <exception cref="ApiException">Thrown when the API call to destroy the player handle fails.</exception>
    protected override void OnDisposeManagedResources()
    {
        // A nonzero result is thrown out of disposal, so a failed destroy reaches the code that
        // called Dispose.
        int r = ApiWrapper.oscarDestroyPlayer(oscarPlayerHandle);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarDestroyPlayer Failed");
        }
    }

    /// <summary>
    /// Calls the API to start playing live video.
    /// </summary>
    /// <exception cref="ApiException">Thrown when the API call to start playing live video target fails.</exception>
    public void StartLive()
    {
        // Started is updated on both paths, so after this call it reflects the outcome of the
        // latest StartLive attempt.
        int r = ApiWrapper.oscarStartLive(oscarPlayerHandle);
        if (r != 0)
        {
            // Cleared before throwing, so a failed restart after an earlier successful start does
            // not leave Started reporting true.
            this.Started = false;
            throw new ApiException(r, "ApiWrapper.oscarStartLive Failed");
        }

        this.Started = true;
    }
    
    /// <summary>
    /// Adds a <see cref="VideoStream"/> to current player.
    /// </summary>
    /// <param name="videoStream">The <see cref="VideoStream"/> to add..</param>
    public void AddStream(VideoStream videoStream)
    {
        // The stream makes the native add call itself; the player only supplies its own handle.
        // Passing null throws before any native call.
        videoStream.AddStream(oscarPlayerHandle);
    }

    /// <summary>
    /// Remove the <see cref="VideoStream"/> from current player.
    /// </summary>
    /// <param name="videoStream">The <see cref="VideoStream"/> to remove.</param>
    public void RemoveStream(VideoStream videoStream)
    {
        // Mirrors AddStream: the stream makes the native removal call with this player's handle.
        videoStream.RemoveStream(oscarPlayerHandle);
    }

    /// <summary>
    /// Calls the API to start playing recorded video at specified start time.
    /// </summary>
    /// <param name="startTime">Start playback from this time.</param>
    /// <exception cref="ApiException">Thrown when the API call to get start playing recorded video fails.</exception>
    public void StartRecorded(DateTime startTime)
    {
        // Converted to the native timestamp form before crossing into the native library.
        ulong timestamp = DateTimeUtility.DateTimeToOscarTimestamp(startTime);
        int r = ApiWrapper.oscarStartRecorded(oscarPlayerHandle, timestamp);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarStartRecorded Failed");
        }
    }

    /// <summary>
    /// Calls the API to get current playback time.
    /// </summary>
    /// <returns>The current playback time.</returns>
    /// <exception cref="ApiException">Thrown when the API call to get current playback time fails.</exception>
    public DateTime GetPlaybackTime()
    {
        ulong timestamp = default;
        int r = ApiWrapper.oscarGetPlaybackTime(oscarPlayerHandle, ref timestamp);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarGetPlaybackTime Failed");
        }

        // The native value is unsigned but is cast to long here, so values above long.MaxValue
        // would wrap to negative before conversion.
        return DateTimeUtility.OscarTimestampToDateTime((long)timestamp);
    }
    
    /// <summary>
    /// Calls the API to update current playback speed.
    /// </summary>
    /// <param name="speed">Speed between -32 and 32 where 1 means normal speed.</param>
    /// <exception cref="ApiException">Thrown when the API call to update playback speed fails.</exception>
    public void SetSpeed(double speed)
    {
        // The speed is passed on without any range check. An out-of-range value surfaces only as a
        // nonzero return code.
        int r = ApiWrapper.oscarSetSpeed(oscarPlayerHandle, speed);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarSetSpeed Failed");
        }
    }

    /// <summary>
    /// Calls the API to get the current playback speed.
    /// </summary>
    /// <returns>The current playback speed.</returns>
    /// <exception cref="ApiException">Thrown when the API call to get playback speed fails.</exception>
    public double GetSpeed()
    {
        double speed = default;
        // The default of zero is never returned on failure, because a nonzero code throws first.
        int r = ApiWrapper.oscarGetSpeed(oscarPlayerHandle, ref speed);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarSetSpeed Failed");
        }

        return speed;
    }

    /// <summary>
    /// Calls the API to pause playback.
    /// </summary>
    /// <exception cref="ApiException">Thrown when the API call to pause playback fails.</exception>
    public void Pause()
    {
        int r = ApiWrapper.oscarPause(oscarPlayerHandle);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarPause Failed");
        }
    }

    /// <summary>
    /// Calls the API to resume playback.
    /// </summary>
    /// <exception cref="ApiException">Thrown when the API call to resume playback fails.</exception>
    public void Resume()
    {
        int r = ApiWrapper.oscarResume(oscarPlayerHandle);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarResume Failed");
        }
    }
}
