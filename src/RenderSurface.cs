using System;

namespace CysaRio;

/// <summary>
/// Represents an OSCAR render surface instance with an associated handle.
/// </summary>
public class RenderSurface : DisposableBase
{
    /// <summary>
    /// Native surface handle. It is either window-backed or indirect, depending on which
    /// constructor was used.
    /// </summary>
    private readonly uint renderSurfaceHandle;

    /// <summary>
    /// Initializes a new instance of the RenderSurface class.
    /// </summary>
    /// <param name="oscarContextHandle">Handle to an OSCAR context.</param>
    /// <param name="wndHandle">Non-zero if this is going to be an render to window render surface.
    /// You can use <see cref="System.Windows.Interop.WindowInteropHelper.Handle"/> for WPF windows.</param>
    /// <remarks>
    /// If you do not specify a window handle the geometry of your indirect render surface will
    /// be 32 x 32 and there will not be any window backing your indirect render surface.
    /// If you specify a window handle the render surface will utilize the geometry of your window
    /// and responds to all the standard window messages.
    /// </remarks>
    /// <exception cref="ApiException">Thrown when the API call to initialize the render surface fails.</exception>
    internal RenderSurface(uint oscarContextHandle, IntPtr wndHandle)
    {
        // Width and height are passed as 0. With a window handle, the geometry comes from the
        // window instead.
        int r = ApiWrapper.oscarCreateRenderSurface(oscarContextHandle, wndHandle, 0, 0, ref renderSurfaceHandle);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarCreateRenderSurface Failed");
        }
    }

    /// <summary>
    /// Indirect surface with no window behind it. It starts at 32 by 32 until ResizeRenderSurface
    /// is called.
    /// </summary>
    internal RenderSurface(uint oscarContextHandle)
    {
        int r = ApiWrapper.oscarCreateIndirectRenderSurface(oscarContextHandle, 32, 32, ref renderSurfaceHandle);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarCreateRenderSurface Failed");
        }
    }

    /// <summary>
    /// Calls the API to get the render target associated with the current render surface.
    /// </summary>
    /// <returns>Either a handle to an HWND for render to window case or Direct3DSurface9</returns>
    /// <exception cref="Exception">Thrown when the API call to get current render target fails.</exception>
    public IntPtr GetRenderSurface()
    {
        // Unlike the other members, a failure here raises a plain Exception rather than
        // ApiException. A handler that catches only ApiException will not see it.
        int r = ApiWrapper.oscarGetRenderTarget(renderSurfaceHandle, out var renderTargetOut);
        if (r != 0)
        {
            throw new Exception($"ApiWrapper.oscarInitContext failed with code: {r}");
        }

        return renderTargetOut;
    }
    
    /// <summary>
    /// Creates a new render pane on current render surface.
    /// </summary>
    /// <returns>Instance of the new render pane.</returns>
    public RenderPane CreateRenderPane()
    {
        // The new pane is not tracked by the surface, so the caller owns it and is responsible for
        // disposing it.
        return new RenderPane(renderSurfaceHandle);
    }
    
    /// <summary>
    /// Calls the API to release render surface resources.
    /// </summary>
    /// <exception cref="ApiException">Thrown when the API call to destroy a render surface handle fails.</exception>
    protected override void OnDisposeManagedResources()
    {
        // A nonzero result is thrown out of disposal, so callers of Dispose can see a failed
        // destroy.
        int r = ApiWrapper.oscarDestroyRenderSurface(renderSurfaceHandle);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarDestroyRenderSurface Failed");
        }
    }

    #region APIs to manage indirect render surface
    /// <summary>
    /// Calls the API to request rendering frame onto the render surface.
    /// </summary>
    public void Render()
    {
        // ApiWrapper.oscarDrawRenderSurface can throw if the handle is no longer there.
        // We just give up if that's the case.
        try
        {
            // The return code is ignored and any exception is swallowed. A draw request made after
            // the surface is gone therefore does nothing rather than failing.
            ApiWrapper.oscarDrawRenderSurface(renderSurfaceHandle);
        }
        catch (Exception)
        {
        }
    }
    
    /// <summary>
    /// Calls the API to resize the render surface.
    /// </summary>
    /// <param name="width">  The width of the render target.</param>
    /// <param name="height">  The height of the render target.</param>
    /// <exception cref="ApiException">Thrown when the API call to resize render surface fails.</exception>
    public void ResizeRenderSurface(int width, int height)
    {
        int r = ApiWrapper.oscarResizeRenderSurface(renderSurfaceHandle, width, height);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarResizeRenderSurface Failed");
        }
    }

    /// <summary>
    /// Calls the API to lock a render surface for synchronous operation.
    /// </summary>
    /// <exception cref="ApiException">Thrown when the API call to lock a render surface fails.</exception>
    public void LockRenderSurface()
    {
        // Every successful lock should be matched by UnlockRenderSurface on the same surface.
        int r = ApiWrapper.oscarLockRenderSurface(renderSurfaceHandle);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarLockRenderSurface Failed");
        }
    }

    /// <summary>
    /// Calls the API to unlock a render surface.
    /// </summary>
    /// <exception cref="ApiException">Thrown when the API call to unlock a render surface fails.</exception>
    public void UnlockRenderSurface()
    {
        int r = ApiWrapper.oscarUnlockRenderSurface(renderSurfaceHandle);
        if (r != 0)
        {
            throw new ApiException(r, "ApiWrapper.oscarUnlockRenderSurface Failed");
        }
    }
    #endregion
}
