/*
 * Base class for xUnit tests. The constructor writes a recorder description to a temporary file,
 * puts its path in an environment variable, adds a trace listener that feeds a shared log, and
 * then starts the context's loop on its own thread. Dispose stops the loop, removes the listener
 * and deletes the file. Connect and the Soon helpers put a five-second limit on each await.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CysaRio;
using Xunit;

namespace CysaRio.Tests;

/// <summary>
/// Each test gets a recorder file of its own for the native stand-in, and a context whose loop
/// runs on a thread, as an application would run it.
/// </summary>
public abstract class RecorderTest : IDisposable
{
    /// <summary>
    /// The blank line before the closing quotes makes the raw string end with a newline.
    /// </summary>
    protected const string Recorder = """
        host|localhost
        user|admin
        password|secret
        company|acme
        device|DVR-0001
        offset|3600
        camera|1|Front door|127.0.0.1|101|Acme|Dome 2|1|http://localhost/cam/1|1|0|1|0|1|RTSP|Online
        camera|2|Yard|127.0.0.1|102|Acme|Bullet 4|0|http://localhost/cam/2|0|1|0|0|1|RTSP|Offline
        stream|1|0|Main|rtsp://localhost/cam/1/main|1920|1080|30
        stream|1|1|Sub|rtsp://localhost/cam/1/sub|640|360|15
        stream|2|0|Main|rtsp://localhost/cam/2/main|1280|720|25

        """;

    protected readonly string RecorderFile = Path.GetTempFileName();
    protected readonly OscarContext Context;
    protected readonly List<string> Log = new();
    readonly Thread loop;
    readonly Listener listener;

    protected RecorderTest()
    {
        File.WriteAllText(RecorderFile, Recorder);
        Environment.SetEnvironmentVariable("OSCAR_STUB_DVR", RecorderFile);
        listener = new Listener(Log);
        Trace.Listeners.Add(listener);
        Context = new OscarContext();
        loop = new Thread(Context.Run);
        loop.Start();
    }

    public void Dispose()
    {
        Context.Stop();
        // The timed Join fails the test instead of hanging it if Stop does not end the loop.
        Assert.True(loop.Join(5000));
        Context.Dispose();
        Trace.Listeners.Remove(listener);
        File.Delete(RecorderFile);
    }

    protected bool Logged(string text)
    {
        // The listener adds lines from other threads, so reads take the same lock.
        lock (Log) return Log.Exists(line => line.Contains(text));
    }

    protected Task<OscarDvr> Connect() => Soon(Context.StartConnectDvr("localhost", "admin", "secret"));

    /// <summary>Awaits a task that must complete within a few seconds.</summary>
    protected static async Task<T> Soon<T>(Task<T> task)
    {
        // The timeout check uses the non-generic overload, and the second await only gets the
        // result.
        await Soon((Task)task);
        return await task;
    }

    protected static async Task Soon(Task task)
    {
        // If the delay finishes first, the assertion fails. Otherwise the next await rethrows any
        // exception from the task.
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(5000)));
        await task;
    }

    sealed class Listener : TraceListener
    {
        readonly List<string> lines;
        public Listener(List<string> lines) => this.lines = lines;
        /// <summary>
        /// Each Write becomes its own log entry.
        /// </summary>
        public override void Write(string message) => WriteLine(message);
        public override void WriteLine(string message) { lock (lines) lines.Add(message); }
    }
}
