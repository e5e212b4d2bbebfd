/*
 * Exercises recorder operations that complete through callbacks: camera moves, clip and image
 * exports, clock reads and conversions, and audio sent to cameras that echo it to a listening
 * stream. Tests check what the recorder logs or writes to the output file, and which calls fail
 * and how. They also check whether a pending operation refuses a second request, and that disposed
 * objects become collectable.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ApiDefs;
using Xunit;

namespace CysaRio.Tests;

public class RecorderOperationTests : RecorderTest
{
    /// <summary>
    /// The oscar timestamp of the DateTime sent in the audio test, as that test's assertion shows.
    /// </summary>
    const ulong Start = 1777636800000;
    /// <summary>
    /// xUnit creates a class instance for each test, so each test gets its own temporary output
    /// file.
    /// </summary>
    readonly string output = Path.GetTempFileName();

    [Fact]
    public async Task MovesACamera()
    {
        using var dvr = await Connect();

        await Soon(dvr.PanTilt("1", 10, -5));
        await Soon(dvr.Zoom("1", 2.5));
        Assert.True(Logged("camera 1 pan 10 tilt -5"));
        Assert.True(Logged("camera 1 zoom 2.5"));
    }

    [Fact]
    public async Task AMoveRefusedAtOnceDoesNotBlockTheNext()
    {
        using var dvr = await Connect();

        // Refused moves leave nothing pending: the next pan and zoom still complete and are
        // logged.
        await Assert.ThrowsAsync<ApiException>(() => dvr.PanTilt("2", 1, 1));
        await Assert.ThrowsAsync<ApiException>(() => dvr.Zoom("9", 1));
        await Soon(dvr.PanTilt("1", 3, 4));
        await Soon(dvr.Zoom("1", 5));
        Assert.True(Logged("camera 1 pan 3 tilt 4"));
        Assert.True(Logged("camera 1 zoom 5"));
    }

    [Fact]
    public async Task ExportsAClipWithItsOptions()
    {
        using var dvr = await Connect();

        await Soon(dvr.StartExport("1", OscarStreamType.Secondary, Start, 3000, true, true, 80, output));
        // The header echoes the options, with Secondary as type=1 and true flags as 1. Then comes
        // one record per 1000 ms of the 3000 ms duration: Start, Start+1000 and Start+2000.
        Assert.Equal(new[]
        {
            $"OSCARCLIP camera=1 type=1 start={Start} duration=3000 includeAudio=1 limitResolution=1 quality=80",
            $"record {Start}", $"record {Start + 1000}", $"record {Start + 2000}",
        }, File.ReadAllLines(output));
        await Assert.ThrowsAsync<ApiException>(() => dvr.StartExport("1", OscarStreamType.Primary, Start, 0, false, false, 50, output));
        // Writing to /dev/full fails for lack of space, so the file error surfaces as an
        // IOException from the task.
        await Assert.ThrowsAsync<IOException>(() => Soon(dvr.StartExport("1", OscarStreamType.Primary, Start, 1000, false, false, 50, "/dev/full")));
    }

    [Fact]
    public async Task ACancelledExportStopsAndLetsTheNextOneRun()
    {
        using var dvr = await Connect();
        // A 60 s export, followed by a 100 ms sleep so that it is under way before the second
        // request.
        var first = dvr.StartExport("1", OscarStreamType.Primary, Start, 60000, false, false, 50, Path.GetTempFileName());
        Thread.Sleep(100);

        // A second export is refused while one is pending.
        await Assert.ThrowsAsync<Exception>(() => dvr.StartExport("1", OscarStreamType.Primary, Start, 1000, false, false, 50, output));
        Assert.Equal(0, dvr.CancelExport());
        await Assert.ThrowsAsync<OperationCanceledException>(() => Soon(first));
        await Soon(dvr.StartExport("1", OscarStreamType.Primary, Start, 2000, false, false, 50, output));
        // After the header line, the 2000 ms export holds two records.
        Assert.Equal(new[] { $"record {Start}", $"record {Start + 1000}" }, File.ReadAllLines(output).Skip(1));
    }

    [Fact]
    public async Task ExportsAnImage()
    {
        using var dvr = await Connect();
        string clip = Path.GetTempFileName();
        var export = dvr.StartExport("1", OscarStreamType.Primary, Start, 2000, false, false, 50, clip);

        // The image export runs while the clip export is still pending.
        await Soon(dvr.StartExportImage("1", OscarStreamType.Primary, Start, 200, 150, output));
        await Soon(export);
        Assert.Equal(3, File.ReadAllLines(clip).Length);
        File.Delete(clip);
        var image = File.ReadAllBytes(output);
        // The 15-byte PPM header plus 200 * 150 * 3 = 90000 RGB bytes gives 90015 bytes.
        Assert.Equal("P6\n200 150\n255\n".Length + 200 * 150 * 3, image.Length);
        Assert.StartsWith("P6\n200 150\n255\n", System.Text.Encoding.ASCII.GetString(image, 0, 20));
        await Assert.ThrowsAsync<ApiException>(() => dvr.StartExportImage("1", OscarStreamType.Primary, Start, 0, 150, output));
        await Assert.ThrowsAsync<IOException>(() => Soon(dvr.StartExportImage("1", OscarStreamType.Primary, Start, 200, 150, "/dev/full")));
    }

    [Fact]
    public async Task ReadsAndConvertsTheRecordersClock()
    {
        using var dvr = await Connect();

        var time = await Soon(dvr.GetSystemTime());
        // The test recorder's clock runs one hour ahead of UTC; the 3598 to 3601 s window allows
        // for timing slack.
        Assert.InRange(time, DateTime.UtcNow.AddSeconds(3598), DateTime.UtcNow.AddSeconds(3601));
        var utc = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.Equal(utc.AddHours(1), dvr.ConvertToDvrTime(utc));
        Assert.Equal(utc, dvr.ConvertToUtcTime(utc.AddHours(1)));
    }

    [Fact]
    public async Task AClockReadWhileOneIsPendingLeavesThePendingOneToComplete()
    {
        using var dvr = await Connect();
        var first = dvr.GetSystemTime();

        // Unlike RefreshDvrInfo, a second clock read while one is pending fails, and the first
        // still completes.
        await Assert.ThrowsAsync<Exception>(() => dvr.GetSystemTime());
        await Soon(first);
    }

    [Fact]
    public async Task SendsAudioToCamerasThatEchoIt()
    {
        using var dvr = await Connect();
        using var stream = dvr.CreateStream("1", OscarStreamType.Primary);
        (IntPtr context, ulong timestamp, byte[] data) heard = default;
        OscarAudioDataCallback listen = (context, timestamp, data, size) =>
        {
            var bytes = new byte[size];
            // Copies size bytes from the native buffer into a managed array inside the callback.
            System.Runtime.InteropServices.Marshal.Copy(data, bytes, 0, size);
            heard = (context, timestamp, bytes);
        };
        stream.UserAudioRendering(listen, dvr);

        using var streamer = dvr.CreateAudioStreamer(new[] { "1" });
        streamer.sendSample(new DateTime(2026, 5, 1, 12, 0, 0), new byte[] { 1, 2, 3, 4 });
        // The callback's context is the recorder's handle, and the sample's DateTime arrives as
        // Start in oscar milliseconds.
        Assert.Equal((dvr.GetDvrHandle(), Start), (heard.context, heard.timestamp));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, heard.data);
        Assert.True(Logged("audio to camera 1: 4 bytes"));
        // Keeps the delegate reachable up to this point, since native code holds only its function
        // pointer, which the GC cannot see.
        GC.KeepAlive(listen);
    }

    [Fact]
    public void DisposedRecordersStreamsAndStreamersAreReleased()
    {
        WeakReference[] used = null;
        // UseAndDispose runs on a thread that then ends, so no stack frame of this test still
        // refers to its objects.
        var user = new Thread(() => used = UseAndDispose());
        user.Start();
        Assert.True(user.Join(10000));
        GC.Collect();
        // Collect, run finalizers, then collect again so that objects released by finalizers are
        // collected too.
        GC.WaitForPendingFinalizers();
        GC.Collect();
        Assert.Equal(new[] { false, false, false }, used.Select(reference => reference.IsAlive));
    }

    /// <summary>
    /// Works a recorder on a context of its own, whose loop has stopped when this returns, so that
    /// no thread's stack still holds what it used.
    /// </summary>
    static WeakReference[] UseAndDispose()
    {
        using var context = new OscarContext();
        var loop = new Thread(context.Run);
        loop.Start();
        using var dvr = context.StartConnectDvr("localhost", "admin", "secret").Result;
        dvr.RefreshDvrInfo().Wait();
        dvr.PanTilt("1", 1, 1).Wait();
        dvr.Zoom("1", 1).Wait();
        dvr.GetSystemTime().Wait();
        using var stream = dvr.CreateStream("1", OscarStreamType.Primary);
        using var streamer = dvr.CreateAudioStreamer(new[] { "1" });
        // The loop is stopped here. The using declarations then dispose the streamer, stream,
        // recorder and context after the return value is built, so the weak references point at
        // objects disposed on the way out.
        context.Stop();
        loop.Join();
        return new[] { new WeakReference(dvr), new WeakReference(stream), new WeakReference(streamer) };
    }

    [Fact]
    public async Task AudioStreamersNeedCamerasWithAudio()
    {
        using var dvr = await Connect();

        // An empty camera list is refused, and so is a list that includes camera 2, which has no
        // audio.
        Assert.Throws<ApiException>(() => dvr.CreateAudioStreamer(new string[0]));
        Assert.Throws<ApiException>(() => dvr.CreateAudioStreamer(new[] { "1", "2" }));
    }
}
