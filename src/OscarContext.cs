/*
 * Owns one native Oscar context and builds the players, render surfaces, recorders and cloud
 * sessions that run on its handle. The constructor registers a static log callback before
 * initialising the context, so any native log output, which goes to Trace, can start during init.
 * Run and Stop forward to oscarRun and oscarStop on the same handle. Dispose tears down the cloud
 * session, then the context, then frees the GCHandles.
 */
using System.Runtime.InteropServices;
using ApiDefs;
using System;
using System.Threading.Tasks;

namespace CysaRio
{
    public class OscarContext : DisposableBase
    {
        /// <summary>
        /// Passed as the log callback's context, though LogCallback does not read it.
        /// </summary>
        GCHandle gcHandleThis;
        readonly ApiDefs.OscarLogCallback logDelegate =
            new OscarLogCallback(LogCallback);
        /// <summary>
        /// Stays 0 until oscarInitContext writes it through ref, which a readonly field allows
        /// inside the constructor.
        /// </summary>
        readonly uint oscarContextHandle = 0;
        GCHandle gcHandleContext;
        /// <summary>
        /// Keeps the log delegate reachable for as long as native code may call it.
        /// </summary>
        GCHandle gcHandleLogCallBack;

        /// <summary>
        /// Only the most recent session is held; it is set by StartConnectCloudDvr and is null
        /// before that.
        /// </summary>
        CloudSession cloudSession;

        public OscarContext()
        {
            this.gcHandleThis = GCHandle.Alloc(this);
            gcHandleContext = GCHandle.Alloc(oscarContextHandle);
            gcHandleLogCallBack = GCHandle.Alloc(logDelegate);
            ApiWrapper.oscarSetLogCallback(logDelegate, (IntPtr)this.gcHandleThis);
            ApiWrapper.oscarSetLogLevel(string.Empty, 5);
            // On failure this frees the three GCHandles allocated above and throws.
            int result = ApiWrapper.oscarInitContext(ref oscarContextHandle);

            if (result != 0)
            {
                this.gcHandleThis.Free();
                gcHandleContext.Free();
                gcHandleLogCallBack.Free();
                throw new System.Exception("ApiWrapper.oscarInitContext failed with code: " + result);
            }
        }

        public OscarPlayer CreatePlayer()
        {
            return new OscarPlayer(oscarContextHandle);
        }

        public RenderSurface CreateRenderSurface(IntPtr wndHandle)
        {
            return new RenderSurface(oscarContextHandle, wndHandle);
        }

        public RenderSurface CreateIndirectRenderSurface()
        {
            return new RenderSurface(oscarContextHandle);
        }

        public void Run()
        {
            // Any exception from oscarRun is discarded, so Run returns normally.
            try
            {
                ApiWrapper.oscarRun(oscarContextHandle);
            }
            catch (Exception)
            {
            }
        }

        public void Stop()
        {
            ApiWrapper.oscarStop(oscarContextHandle);
        }

        protected override void OnDisposeManagedResources()
        {
            // The cloud session was created on this context's handle and is disposed before the
            // context is destroyed; the null check covers a context that never made a cloud
            // connect.
            cloudSession?.Dispose();
            ApiWrapper.oscarDestroyContext(oscarContextHandle);
            this.gcHandleThis.Free();
            gcHandleContext.Free();
            gcHandleLogCallBack.Free();
        }

        /// <summary>
        /// The level and context are ignored, so every message goes to Trace whatever its level.
        /// </summary>
        private static void LogCallback(IntPtr context, int level, string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }

        public async Task<OscarDvr> StartConnectDvr(string hostName, string userName, string password, int httpPort = 0, int httpsPort=0)
        {
            // Ports of 0, the defaults, are passed to the native connect as given.
            var dvr = new OscarDvr(hostName, userName, password) { HttpPort = httpPort, HttpsPort=httpsPort };
            // A failed connect rethrows at this await, and the recorder created above is not
            // returned.
            await dvr.StartConnectDvr(oscarContextHandle);            
            return dvr;
        }

        /// <summary>
        /// Connects a recorder made by the caller, who can cancel the connect with
        /// <see cref="OscarDvr.CancelConnectDvr"/> while it is pending.
        /// </summary>
        public Task StartConnectDvr(OscarDvr dvr)
        {
            return dvr.StartConnectDvr(oscarContextHandle);
        }

        public async Task<OscarDvr> StartConnectCloudDvr(string cloudUrl, string stunServer, string companyId, string userName, string password,string deviceId)
        {
            // Each call creates a new session and stores it in the single cloudSession field;
            // companyId goes to both the session and the recorder.
            CreateCloudSession(cloudUrl, stunServer,  companyId, userName, password);
            return await cloudSession.StartConnectCloudDvr( companyId, deviceId);
        }

        private void CreateCloudSession(string cloudUrl, string stunServer, string companyId, string userName, string password)
        {
            cloudSession = new CloudSession(oscarContextHandle, cloudUrl, stunServer, companyId, userName, password);
        }
    }
}
