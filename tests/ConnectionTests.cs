/*
 * Checks the connection lifecycle against the test recorder. It covers the run loop blocking until
 * Stop, direct and cloud connects with the camera and stream fields marshaled into place, and a
 * refresh picking up a camera appended to the recorder's file. It also checks that bad hosts,
 * passwords, devices and cancellation all surface as ApiException.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ApiDefs;
using Xunit;

namespace CysaRio.Tests;

public class ConnectionTests : RecorderTest
{
    [Fact]
    public void RunBlocksUntilStop()
    {
        using var context = new OscarContext();
        var loop = new Thread(context.Run);
        loop.Start();
        // Join(100) returning false proves Run is still blocking; after Stop, the thread must end
        // within 5 s.
        Assert.False(loop.Join(100));
        context.Stop();
        Assert.True(loop.Join(5000));
    }

    [Fact]
    public async Task ConnectsDirectlyAndListsCamerasWithStreams()
    {
        using var dvr = await Connect();

        Assert.True(dvr.IsConnected);
        var cameras = dvr.GetCameraInfo();
        Assert.Equal(new[] { "1", "2" }, cameras.Select(c => c.Id));
        var door = cameras[0];
        Assert.Equal(("Front door", "127.0.0.1", 101, "Acme", "Dome 2", "http://localhost/cam/1", "RTSP", "Online"),
            (door.Name, door.IpAddress, door.IntegrationId, door.Manufacturer, door.Model, door.AccessUrl, door.Protocol, door.Status));
        // The mixed true/false pattern catches a bool marshaled at the wrong width, which would
        // push the later fields out of place.
        Assert.Equal((true, true, false, true, false, true),
            (door.Audio, door.PtzEnabled, door.AfzEnabled, door.FocusEnabled, door.HiddenEnabled, door.MotionDetection));
        Assert.Equal(new[] { (OscarStreamType.Primary, "Main", "rtsp://localhost/cam/1/main"), (OscarStreamType.Secondary, "Sub", "rtsp://localhost/cam/1/sub") },
            door.Streams.Select(s => (s.Type, s.Name, s.RtspUrl)));
        // The second camera lists only one stream, so numStreams, not a fixed count, decides how
        // many records are read.
        Assert.Equal(new[] { "Main" }, cameras[1].Streams.Select(s => s.Name));
        Assert.True(Logged("connect"));
    }

    [Fact]
    public async Task ConnectsThroughTheCloud()
    {
        using var dvr = await Soon(Context.StartConnectCloudDvr("https://cloud.invalid", "stun.invalid", "acme", "admin", "secret", "DVR-0001"));

        Assert.Equal("DVR-0001", dvr.Name);
        Assert.Equal(2, dvr.GetCameraInfo().Count);
        await Assert.ThrowsAsync<ApiException>(() => Soon(Context.StartConnectCloudDvr("https://cloud.invalid", "stun.invalid", "acme", "admin", "secret", "DVR-9")));
        // GetAwaiter().GetResult() rethrows the ApiException itself, whether the call fails at
        // once or through its task.
        Assert.Throws<ApiException>(() => Context.StartConnectCloudDvr("https://cloud.invalid", "stun.invalid", "acme", "admin", "wrong", "DVR-0001").GetAwaiter().GetResult());
    }

    [Fact]
    public async Task RefreshShowsACameraAddedToTheRecorder()
    {
        using var dvr = await Connect();
        File.AppendAllText(RecorderFile, "camera|3|Gate|127.0.0.1|103|Acme|Dome 2|0|http://localhost/cam/3|0|0|0|0|0|RTSP|Online\n");

        // Still two: GetCameraInfo keeps returning what was fetched at connect until
        // RefreshDvrInfo completes.
        Assert.Equal(2, dvr.GetCameraInfo().Count);
        await Soon(dvr.RefreshDvrInfo());
        Assert.Equal(new[] { "1", "2", "3" }, dvr.GetCameraInfo().Select(c => c.Id));
    }

    [Fact]
    public async Task RefreshWhilePendingLeavesThePendingOneToComplete()
    {
        using var dvr = await Connect();
        var first = dvr.RefreshDvrInfo();
        var second = dvr.RefreshDvrInfo();

        // The second call returns an already completed task while the first is pending, and the
        // first must still finish on its own.
        Assert.True(second.IsCompleted);
        await Soon(first);
    }

    [Fact]
    public async Task UnknownHostAndWrongPasswordFailWithDistinctCodes()
    {
        var unknown = await Assert.ThrowsAsync<ApiException>(() => Soon(Context.StartConnectDvr("elsewhere", "admin", "secret")));
        var refused = await Assert.ThrowsAsync<ApiException>(() => Soon(Context.StartConnectDvr("localhost", "admin", "wrong")));

        Assert.NotEqual(0, unknown.Result);
        Assert.NotEqual(0, refused.Result);
        // Both attempts fail, and with different codes, so callers can tell an unknown host from
        // rejected credentials.
        Assert.NotEqual(unknown.Result, refused.Result);
    }

    [Fact]
    public async Task CancelledConnectFails()
    {
        using var dvr = new OscarDvr("localhost", "admin", "secret");
        var connect = Context.StartConnectDvr(dvr);

        Assert.True(dvr.IsConnecting);
        // CancelConnectDvr returns the native result, 0 here. The pending connect then fails with
        // ApiException rather than OperationCanceledException.
        Assert.Equal(0, dvr.CancelConnectDvr());
        await Assert.ThrowsAsync<ApiException>(() => Soon(connect));
        Assert.False(dvr.IsConnected);
    }
}
