/*
 * Drives streams, players, render surfaces and panes against a connected test recorder. Each test
 * builds objects in the order playback needs them: a stream from the recorder, then a player or
 * surface from the shared context. It then checks the values read back, the state rules under
 * which calls fail with ApiException, and the pixels an indirect surface renders.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ApiDefs;
using Xunit;

namespace CysaRio.Tests;

public class PlaybackTests : RecorderTest
{
    /// <summary>
    /// Kind is Unspecified; DateTimeUtility uses the ticks as they are, so the kind does not change
    /// the timestamp.
    /// </summary>
    static readonly DateTime Start = new(2026, 5, 1, 12, 0, 0);

    [Fact]
    public async Task StreamReportsItsInfoFramesAndStatus()
    {
        using var dvr = await Connect();
        using var stream = dvr.CreateStream("1", OscarStreamType.Primary);
        using var player = Context.CreatePlayer();
        var statuses = new List<OscarMediaStatus>();
        stream.VideoStatusCallback += (_, status) => statuses.Add(status);

        var info = stream.GetStreamInfo();
        Assert.Equal((OscarStreamType.Primary, 1920, 1080, 30.0), (info.type, info.width, info.height, info.frameRate));
        Assert.Equal(OscarStreamError.StreamNoError, stream.GetStreamError());
        // No current frame exists until the stream is played, so this call fails.
        Assert.Throws<ApiException>(() => stream.GetCurrentFrameInfo());

        player.AddStream(stream);
        player.StartRecorded(Start);
        var frame = stream.GetCurrentFrameInfo();
        Assert.Equal((1920, 1080), (frame.width, frame.height));
        // The window is 1000 ms wide and starts at the oscar timestamp of Start.
        Assert.InRange(frame.timestamp, 1777636800000ul, 1777636801000ul);
        player.Pause();
        player.Resume();
        player.RemoveStream(stream);
        // StartRecorded, Pause, Resume and RemoveStream each raise one status change, in that
        // order.
        Assert.Equal(new[] { OscarMediaStatus.Playing, OscarMediaStatus.Paused, OscarMediaStatus.Playing, OscarMediaStatus.Stopped }, statuses.ToArray());

        stream.AudioEnabled = true;
        stream.UserRendering = true;
        Assert.True(stream.AudioEnabled && stream.UserRendering);
        stream.AudioEnabled = stream.UserRendering = false;
        Assert.False(stream.AudioEnabled || stream.UserRendering);
    }

    [Fact]
    public async Task StreamsNeedAKnownCameraAndAudio()
    {
        using var dvr = await Connect();
        Assert.Throws<ApiException>(() => dvr.CreateStream("9", OscarStreamType.Primary));
        // Camera 2 lists a single stream, and a request for Secondary is refused.
        Assert.Throws<ApiException>(() => dvr.CreateStream("2", OscarStreamType.Secondary));

        using var yard = dvr.CreateStream("2", OscarStreamType.Primary);
        // Camera 2 has no audio: enabling throws, the flag stays false, and the stream reports
        // StreamNoAudio.
        Assert.Throws<ApiException>(() => yard.AudioEnabled = true);
        Assert.False(yard.AudioEnabled);
        Assert.Equal(OscarStreamError.StreamNoAudio, yard.GetStreamError());
    }

    [Fact]
    public async Task PlayerPlaysLiveAndRecordedAtItsSpeed()
    {
        using var dvr = await Connect();
        using var stream = dvr.CreateStream("1", OscarStreamType.Secondary);
        using var player = Context.CreatePlayer();
        player.AddStream(stream);

        player.StartLive();
        Assert.True(player.Started);
        // Live playback time follows the current UTC clock, from 2 s behind to 1 s ahead.
        Assert.InRange(player.GetPlaybackTime(), DateTime.UtcNow.AddSeconds(-2), DateTime.UtcNow.AddSeconds(1));

        player.StartRecorded(Start);
        player.SetSpeed(-4);
        Assert.Equal(-4, player.GetSpeed());
        Thread.Sleep(250);
        // At speed -4, a 250 ms sleep moves playback about 0.25 x 4 = 1 s backward; the bounds of
        // -5 s to -0.9 s leave room for timing slack.
        Assert.InRange(player.GetPlaybackTime(), Start.AddSeconds(-5), Start.AddSeconds(-0.9));
        player.Pause();
        var paused = player.GetPlaybackTime();
        Thread.Sleep(50);
        Assert.Equal(paused, player.GetPlaybackTime());
        player.Resume();
        player.RemoveStream(stream);
    }

    [Fact]
    public async Task PlayerRefusesWhatItsStateDoesNotAllow()
    {
        using var dvr = await Connect();
        using var stream = dvr.CreateStream("1", OscarStreamType.Primary);
        using var player = Context.CreatePlayer();

        Assert.Throws<ApiException>(() => player.StartLive());
        Assert.False(player.Started);
        Assert.Throws<ApiException>(() => player.RemoveStream(stream));
        player.AddStream(stream);
        Assert.Throws<ApiException>(() => player.AddStream(stream));

        player.SetSpeed(32);
        // A refused speed leaves the last accepted value, 32, in place.
        Assert.Throws<ApiException>(() => player.SetSpeed(32.5));
        Assert.Throws<ApiException>(() => player.SetSpeed(-33));
        Assert.Equal(32, player.GetSpeed());

        // Pause needs a playing player and Resume a paused one, and a second Pause is refused.
        Assert.Throws<ApiException>(() => player.Pause());
        player.StartLive();
        Assert.Throws<ApiException>(() => player.Resume());
        player.Pause();
        Assert.Throws<ApiException>(() => player.Pause());
    }

    [Fact]
    public async Task SurfacesAndPanesShowAStream()
    {
        // A window surface hands back the same handle it was given, and a zero handle is refused.
        using (var window = Context.CreateRenderSurface((IntPtr)0x5a5a))
            Assert.Equal((IntPtr)0x5a5a, window.GetRenderSurface());
        Assert.Throws<ApiException>(() => Context.CreateRenderSurface(IntPtr.Zero));

        using var dvr = await Connect();
        using var stream = dvr.CreateStream("1", OscarStreamType.Primary);
        using var surface = Context.CreateIndirectRenderSurface();
        using var pane = surface.CreateRenderPane();
        surface.ResizeRenderSurface(64, 48);
        pane.MoveRenderPane(new RECT { left = 10, top = 20, right = 30, bottom = 60 });
        // Rect takes x, y, width and height: right 30 and bottom 60 give a width of 30 - 10 = 20
        // and a height of 60 - 20 = 40.
        Assert.Equal(new Rect(10, 20, 20, 40), pane.PaneRect);
        pane.AttachStream(stream);
        Assert.NotEqual(0u, pane.GetPaneStream());
        pane.SetPaneFillMode(OscarFillMode.Stretch);
        Assert.Equal(OscarFillMode.Stretch, pane.GetPaneFillMode());

        surface.LockRenderSurface();
        surface.Render();
        var pixels = surface.GetRenderSurface();
        // Rows are 64 pixels of 4 bytes each, so pixel (29, 47) is read at offset (47 * 64 + 29) *
        // 4 = 12148.
        int Pixel(int x, int y) => Marshal.ReadInt32(pixels, (y * 64 + x) * 4);
        Assert.NotEqual(0, Pixel(10, 20));
        Assert.NotEqual(0, Pixel(29, 47));
        // Column 30 lies outside the pane because right is exclusive, and row 19 lies above the
        // pane's top.
        Assert.Equal(0, Pixel(30, 47));
        Assert.Equal(0, Pixel(15, 19));
        stream.UserRendering = true;
        surface.Render();
        // With user rendering on, Render leaves the pane's pixels at 0.
        Assert.Equal(0, Pixel(15, 25));
        surface.UnlockRenderSurface();

        pane.DetachPane();
        Assert.Throws<ApiException>(() => pane.GetPaneStream());
        pane.AttachStream(stream);
        // Disposing the stream detaches it as well, so the pane then reports no stream.
        stream.Dispose();
        Assert.Throws<ApiException>(() => pane.GetPaneStream());
    }

    [Fact]
    public void SurfacesAndPanesRefuseBadRequests()
    {
        using var surface = Context.CreateIndirectRenderSurface();
        using var pane = surface.CreateRenderPane();

        // Unlocking without a lock and locking a second time are both refused.
        Assert.Throws<ApiException>(() => surface.UnlockRenderSurface());
        surface.LockRenderSurface();
        Assert.Throws<ApiException>(() => surface.LockRenderSurface());
        surface.UnlockRenderSurface();
        Assert.Throws<ApiException>(() => surface.ResizeRenderSurface(0, 10));

        pane.MoveRenderPane(new RECT { left = 1, top = 2, right = 3, bottom = 4 });
        Assert.Throws<ApiException>(() => pane.MoveRenderPane(new RECT { left = 5, top = 2, right = 3, bottom = 4 }));
        Assert.Throws<ApiException>(() => pane.MoveRenderPane(new RECT { left = 1, top = 5, right = 3, bottom = 4 }));
        // Both inverted rectangles were refused, so the first one remains: width 3 - 1 = 2 and
        // height 4 - 2 = 2.
        Assert.Equal(new Rect(1, 2, 2, 2), pane.PaneRect);
        Assert.Throws<ApiException>(() => pane.SetPaneFillMode((OscarFillMode)7));
        // The refused value leaves the default mode, Original.
        Assert.Equal(OscarFillMode.Original, pane.GetPaneFillMode());
    }
}
