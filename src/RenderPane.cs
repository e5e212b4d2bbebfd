using System.Runtime.InteropServices;
using System.Windows;

namespace CysaRio;

/// <summary>
/// Represents render pane on a <see cref="RenderSurface"/>.
/// </summary>
public class RenderPane : DisposableBase
{
    /// <summary>
    /// Native pane handle assigned in the constructor and used by every pane call.
    /// </summary>
    private readonly uint renderPaneHandle;
    private GCHandle paneGcHandle;
    private ApiDefs.RECT paneRect;
    
    /// <summary>
    /// Initializes a new instance of the RenderPane class.
    /// </summary>
    /// <param name="renderSurfaceHandle">Handle to the render surface that owns this pane.</param>
    /// <exception cref="ApiException">Thrown when the API call to create render pane fails.</exception>
    internal RenderPane(uint renderSurfaceHandle)
    {
        // The pane is created with an all-zero rectangle. PaneRect therefore reports an empty Rect
        // until MoveRenderPane succeeds.
        ApiDefs.RECT paneRect = new ApiDefs.RECT { left = 0, bottom = 0, right = 0, top = 0 };
        int r = ApiWrapper.oscarCreateRenderPane(renderSurfaceHandle, ref paneRect, ref renderPaneHandle);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarCreateRenderPane Failed");
        }

        // This GCHandle is allocated only after the native pane exists, and it is paired with the
        // Free in disposal.
        paneGcHandle = GCHandle.Alloc(renderPaneHandle);
    }

    /// <summary>
    /// Calls the API to release render pane resources.
    /// </summary>
    protected override void OnDisposeManagedResources()
    {
        // The destroy result is not checked, so disposal always goes on to free the GCHandle.
        ApiWrapper.oscarDestroyRenderPane(renderPaneHandle);
        paneGcHandle.Free();
    }

    /// <summary>
    /// Calls the API to move the render pane preserving z-order.
    /// </summary>
    /// <param name="paneRect">New bounding box of render pane.</param>
    /// <exception cref="ApiException">Thrown when the API call to move the render pane fails.</exception>
    public void MoveRenderPane(ApiDefs.RECT paneRect)
    {
        int r = ApiWrapper.oscarMoveRenderPane(renderPaneHandle, ref paneRect);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarMoveRenderPane Failed");
        }
        // Cached only after the native move succeeds, so PaneRect always matches the last bounds
        // the library accepted.
        this.paneRect = paneRect;
    }

    #region public properties
    /// <summary>
    /// Converts edge coordinates to origin plus size. For example, left 10, top 20, right 110,
    /// bottom 80 gives Rect(10, 20, 100, 60).
    /// </summary>
    public Rect PaneRect => new(paneRect.left, paneRect.top, paneRect.right-paneRect.left, paneRect.bottom-paneRect.top);
    
    #endregion
    
    /// <summary>
    /// Attaches the given stream to this pane. The stream makes the native call using this pane's
    /// handle.
    /// </summary>
    public void AttachStream(VideoStream videoStream)
    {
        videoStream.AttachStream(renderPaneHandle);
    }

    /// <summary>
    /// Calls the API to detach the pane from its stream.
    /// </summary>
    /// <exception cref="ApiException">Thrown when the API call to detach the render pane from its stream fails.</exception>
    public void DetachPane()
    {
        int r = ApiWrapper.oscarDetachPane(renderPaneHandle);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarDetachPane Failed");
        }
    }

    /// <summary>
    /// Calls the API to get the stream handle attached to current render pane.
    /// </summary>
    /// <returns>The stream handle attached to the pane.</returns>
    /// <exception cref="ApiException">Thrown when the API call to get stream attached to render pane fails.</exception>
    public uint GetPaneStream()
    {
        uint streamHandle = default;
        int r = ApiWrapper.oscarGetPaneStream(renderPaneHandle, ref streamHandle);
        // A zero handle with a success code also counts as failure, so callers never receive 0.
        if (r != 0 || streamHandle == 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarGetPaneStream Failed");
        }

        return streamHandle;
    }

    /// <summary>
    /// Calls the API to get the current fill mode associated with the pane stream.
    /// </summary>
    /// <returns>The current render pane fill mode.</returns>
    /// <exception cref="ApiException">Thrown when the API call to get pane fill mode fails.</exception>
    public ApiDefs.OscarFillMode GetPaneFillMode()
    {
        // This initial value is overwritten by the native call and is only returned when that call
        // succeeds.
        ApiDefs.OscarFillMode fillMode = ApiDefs.OscarFillMode.Original;
        int r = ApiWrapper.oscarGetPaneFillMode(renderPaneHandle, ref fillMode);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarGetPaneFillMode Failed");
        }

        return fillMode;
    }

    /// <summary>
    /// Calls the API to set render pane fill mode.
    /// </summary>
    /// <param name="fillMode">One of the available fill modes to set for the render pane.</param>
    /// <exception cref="ApiException">Thrown when the API call to set pane fill mode fails.</exception>
    public void SetPaneFillMode(ApiDefs.OscarFillMode fillMode)
    {
        int r = ApiWrapper.oscarSetPaneFillMode(renderPaneHandle, fillMode);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarGetPaneFillMode Failed");
        }
    }
}
