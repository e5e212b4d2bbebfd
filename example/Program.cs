/*
 * Runs one pass against a recorder named on the command line: the context's loop gets its own
 * thread, the cameras and their streams are printed, the first camera's first stream is played
 * live into an off-screen 640x360 pane, then a five-second clip and a still from one minute back
 * are exported and the recorder's clock is read. Asynchronous calls are waited on in place. A
 * failure ends the run with exit code 1, and the finally block stops and joins the loop.
 */
using System;
using System.IO;
using System.Threading;
using ApiDefs;
using CysaRio;

/// <summary>
/// Connects to a recorder, lists its cameras, plays the first camera's first stream live, exports a
/// clip and a still image of it, and prints the recorder's time.
/// Usage: Example HOST USER PASSWORD
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: Example HOST USER PASSWORD");
            return 2;
        }

        // Declared outside the try, so the context is disposed only after the finally block has
        // stopped and joined the loop.
        using var context = new OscarContext();
        // Run blocks until Stop is called, as ConnectionTests shows, so it needs a thread of its
        // own.
        var loop = new Thread(context.Run);
        loop.Start();
        try
        {
            // GetAwaiter().GetResult() rethrows the task's own exception, such as ApiException,
            // instead of an AggregateException, so the catch prints its message directly. The
            // recorder is disposed at the end of the try, before the loop is stopped.
            using var dvr = context.StartConnectDvr(args[0], args[1], args[2]).GetAwaiter().GetResult();
            var cameras = dvr.GetCameraInfo();
            foreach (var camera in cameras)
            {
                Console.WriteLine($"camera {camera.Id}: {camera.Name} ({camera.Manufacturer} {camera.Model}, {camera.Status})");
                foreach (var definition in camera.Streams)
                    Console.WriteLine($"  stream {definition.Type} {definition.Name}: {definition.RtspUrl}");
            }

            string cameraId = cameras[0].Id;
            OscarStreamType type = cameras[0].Streams[0].Type;
            using (var stream = dvr.CreateStream(cameraId, type))
            using (var player = context.CreatePlayer())
            using (var surface = context.CreateIndirectRenderSurface())
            using (var pane = surface.CreateRenderPane())
            {
                surface.ResizeRenderSurface(640, 360);
                // RECT's right and bottom are exclusive edges, so this pane covers the whole
                // 640x360 surface from its origin.
                pane.MoveRenderPane(new RECT { right = 640, bottom = 360 });
                pane.AttachStream(stream);
                player.AddStream(stream);
                player.StartLive();
                surface.Render();
                var info = stream.GetStreamInfo();
                Console.WriteLine($"playing camera {cameraId} {info.type}: {info.width}x{info.height} at {info.frameRate} fps, " +
                                  $"playback time {player.GetPlaybackTime():yyyy-MM-dd HH:mm:ss}");
            }

            ulong start = DateTimeUtility.DateTimeToOscarTimestamp(DateTime.UtcNow.AddMinutes(-1));
            // Exports 5000 ms from start with includeAudio 1, limitResolution 0 and quality 80,
            // matching the argument order the export header in the tests echoes.
            dvr.StartExport(cameraId, type, start, 5000, true, false, 80, "clip.bin").GetAwaiter().GetResult();
            Console.WriteLine($"clip.bin: {new FileInfo("clip.bin").Length} bytes");
            dvr.StartExportImage(cameraId, type, start, 640, 360, "image.ppm").GetAwaiter().GetResult();
            Console.WriteLine($"image.ppm: {new FileInfo("image.ppm").Length} bytes");
            Console.WriteLine($"recorder time: {dvr.GetSystemTime().GetAwaiter().GetResult():yyyy-MM-dd HH:mm:ss}");
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine($"error: {e.Message}");
            return 1;
        }
        finally
        {
            context.Stop();
            loop.Join();
        }
    }
}
