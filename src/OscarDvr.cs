/*
 * Wraps one connection to a recorder, local or through a cloud session, and turns the native
 * library's callback-driven operations into Tasks. Each operation kind keeps a
 * TaskCompletionSource and a native op handle. A static callback recovers the instance from the
 * GCHandle passed as context and completes the source in a matching On...Done method, which also
 * zeroes the op handle. Connect and both exports pass the long-lived gcOscarDvr handle as context,
 * while refresh, pan/tilt, zoom and system time allocate a fresh GCHandle per call that their
 * callback frees. A connect must succeed first, since it is what sets oscarDvrHandle for every
 * later call.
 */
using ApiDefs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace CysaRio
{
    public class OscarDvr : DisposableBase
    {
        /// <summary>
        /// Delegates handed to native code are held in fields so they stay reachable for the
        /// instance's lifetime; a delegate created inline at the call could be collected while
        /// native code still holds it.
        /// </summary>
        readonly OscarConnectDvrCallback connectDelegate = new OscarConnectDvrCallback(StartConnectDvrCallback);
        readonly OscarCallback refreshDelegate = new OscarCallback(RefreshCallback);
        readonly OscarCallback panTiltDelegate = new OscarCallback(PanTiltCallback);
        readonly OscarCallback zoomDelegate = new OscarCallback(ZoomCallback);
        readonly OscarTimeCallback systemTimeDelegate = new OscarTimeCallback(SystemTimeCallback);

        /// <summary>
        /// There is one source per operation kind, so at most one operation of each kind is
        /// tracked; a non-null startConnectSource is what IsConnecting reports.
        /// </summary>
        TaskCompletionSource<object> startConnectSource;
        TaskCompletionSource<object> refreshSource;
        TaskCompletionSource<object> exportSource;
        TaskCompletionSource<object> exportImageSource;
        TaskCompletionSource<object> panTiltSource;
        TaskCompletionSource<object> zoomSource;
        TaskCompletionSource<DateTime> systemTimeSource;

        /// <summary>
        /// Stays 0 until a connect callback reports success, and every camera, stream, export, PTZ
        /// and time call passes it to native code.
        /// </summary>
        uint oscarDvrHandle;
        /// <summary>
        /// Native operation handles: non-zero means that operation is pending, and the matching
        /// callback, or for export CancelExport, sets it back to 0.
        /// </summary>
        uint connectOpHandle;
        uint refreshOpHandle;
        uint panTiltOpHandle;
        uint zoomOpHandle;
        uint systemTimeOpHandle;
        uint exportHandle;
        uint exportImageHandle;

        /// <summary>
        /// The export callbacks are instance delegates kept alive both by this field and by a
        /// GCHandle that dispose frees.
        /// </summary>
        readonly OscarExportCallback oscarExportCallback;
        GCHandle gcOscarExportCallback;
        readonly OscarExportImageCallback oscarExportImageCallback;
        GCHandle gcOscarExportImageCallback;
        GCHandle gcOscarDvr;

        /// <summary>
        /// Open only while the matching export runs, and set to null once it finishes or fails.
        /// </summary>
        Stream outputFile;
        Stream outputImageFile;

        /// <summary>
        /// Used for a direct connection by host name; the cloud constructor below sets CompanyId
        /// and DeviceId instead, and both allocate the same three GCHandles.
        /// </summary>
        public OscarDvr(string hostname, string username, string password)
        {
            HostName = hostname;
            UserName = username;
            Password = password;
            IsConnected = false;

            gcOscarDvr = GCHandle.Alloc(this);

            oscarExportCallback = OscarExportCallback;
            gcOscarExportCallback = GCHandle.Alloc(oscarExportCallback);
            oscarExportImageCallback = OscarExportImageCallback;
            gcOscarExportImageCallback = GCHandle.Alloc(oscarExportImageCallback);
        }

        public OscarDvr(string companyId, string deviceId)
        {
            CompanyId = companyId;
            DeviceId = deviceId;
            IsConnected = false;

            gcOscarDvr = GCHandle.Alloc(this);

            oscarExportCallback = OscarExportCallback;
            gcOscarExportCallback = GCHandle.Alloc(oscarExportCallback);
            oscarExportImageCallback = OscarExportImageCallback;
            gcOscarExportImageCallback = GCHandle.Alloc(oscarExportImageCallback);
        }

        /// <summary>
        /// Returns this object's GCHandle as a pointer, the same value used as callback context,
        /// not the native recorder handle.
        /// </summary>
        public IntPtr GetDvrHandle()
        {
            return (IntPtr)gcOscarDvr;
        }

        public int HttpPort { get; set; }
        public int HttpsPort { get; set; }

        /// <summary>
        /// True from the start of a connect until its callback, or an immediate failure, clears
        /// startConnectSource.
        /// </summary>
        public bool IsConnecting { get { return startConnectSource != null; } }

        public bool IsConnected { get; set; }

        public string HostName { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string DeviceId { get; set; }

        public string CompanyId { get; set; }

        public string Name
        {
            // DeviceId wins when set, so a cloud recorder is named by its device, and a direct
            // one, whose DeviceId stays null, by HostName.
            get { return string.IsNullOrEmpty(DeviceId) ? HostName : DeviceId; }
        }

        protected override void OnDisposeManagedResources()
        {
            ApiWrapper.oscarDestroyDvrConnection(oscarDvrHandle);

            gcOscarExportCallback.Free();
            gcOscarExportImageCallback.Free();
            // The two export delegate handles are freed without a check, while gcOscarDvr is freed
            // only if still allocated.
            if (gcOscarDvr.IsAllocated)
            {
                gcOscarDvr.Free();
            }
        }

        internal Task StartConnectDvr(uint oscarContextHandle)
        {
            // A second connect while one is pending gets its own faulted task, and the pending
            // connect and its source are left alone.
            if (IsConnecting)
            {
                var failedTask = new TaskCompletionSource<object>(this);
                failedTask.SetException(new Exception("Already attempting to connect to DVR..."));
                return failedTask.Task;
            }

            // The source is stored before the native call because OnConnectDvrDone completes
            // whatever startConnectSource holds.
            startConnectSource = new TaskCompletionSource<object>(this);
            IntPtr context = (IntPtr)gcOscarDvr;

            int result = ApiWrapper.oscarStartConnectDvr(oscarContextHandle, HostName, UserName, Password, HttpPort, HttpsPort, connectDelegate, context, ref connectOpHandle);
            // On an immediate failure the faulted task is taken first and the field cleared, so
            // IsConnecting turns false and a retry can start.
            if (result != 0)
            {
                startConnectSource.SetException(new ApiException(result, "ApiWrapper.oscarStartConnectDvr failed"));
                var task = startConnectSource.Task;
                startConnectSource = null;
                return task;
            }

            return startConnectSource.Task;
        }

        /// <summary>
        /// Same flow as StartConnectDvr, but the connect goes through the cloud session's handle
        /// with CompanyId and DeviceId.
        /// </summary>
        internal Task StartConnectCloudDvr(uint cloudSessionHandle)
        {
            if (IsConnecting)
            {
                var failedTask = new TaskCompletionSource<object>(this);
                failedTask.SetException(new Exception("Already attempting to connect to DVR..."));
                return failedTask.Task;
            }

            startConnectSource = new TaskCompletionSource<object>(this);
            IntPtr context = (IntPtr)gcOscarDvr;

            int result = ApiWrapper.oscarStartConnectCloudDvr(cloudSessionHandle, CompanyId, DeviceId, connectDelegate, context, ref connectOpHandle);
            if (result != 0)
            {
                startConnectSource.SetException(new ApiException(result, "ApiWrapper.oscarStartConnectCloudDvr failed"));
                var task = startConnectSource.Task;
                startConnectSource = null;
                return task;
            }

            return startConnectSource.Task;
        }

        private static void StartConnectDvrCallback(IntPtr context, int result, uint dvrHandle)
        {
            // The context is gcOscarDvr, which stays allocated until dispose, so unlike the
            // per-call callbacks this one does not free it.
            var handle = GCHandle.FromIntPtr(context);
            OscarDvr dvr = (OscarDvr)handle.Target;
            if (dvr != null)
            {
                dvr.OnConnectDvrDone(result, dvrHandle);
            }
        }

        void OnConnectDvrDone(int result, uint dvrHandle)
        {
            // Zeroing the op handle first makes CancelConnectDvr a no-op once the connect has
            // ended.
            connectOpHandle = 0;
            if (result != 0)
            {
                IsConnected = false;
                startConnectSource.SetException(new ApiException(result, "ApiWrapper.oscarStartConnect failed"));
                startConnectSource = null;
                return;
            }

            IsConnected = true;
            // The native recorder handle arrives only here; before this line every other call
            // passes 0.
            this.oscarDvrHandle = dvrHandle;
            startConnectSource.SetResult(result);
            // Clearing the source after completing it ends IsConnecting and allows a later
            // connect.
            startConnectSource = null;
        }

        /// <summary>
        /// Returns 0 when no connect is pending, otherwise the native cancel result; this method
        /// does not touch the task itself.
        /// </summary>
        public int CancelConnectDvr()
        {
            int result = 0;
            if (connectOpHandle != 0)
            {
                result = ApiWrapper.oscarCancelOp(connectOpHandle);
            }

            return result;
        }

        public List<CameraInfo> GetCameraInfo()
        {
            // size receives the entry count, and infoHandle the start of a native array of
            // OscarCameraInfo records.
            int size = 0;
            var cameraInfoList = new List<CameraInfo>();

            IntPtr infoHandle = new IntPtr();
            int result = ApiWrapper.oscarGetCameraInfo(oscarDvrHandle, ref infoHandle, ref size);

            // Any native failure yields an empty list rather than an exception.
            if (result != 0)
            {
                return cameraInfoList;
            }
            // The start address is kept because infoHandle is advanced in the loop, and the free
            // call needs the original pointer.
            var handle =  infoHandle;

            for (int i = 0; i < size; i++)
            {
                OscarCameraInfo cameraInfo = (OscarCameraInfo)Marshal.PtrToStructure(infoHandle, typeof(OscarCameraInfo));
                cameraInfoList.Add(new CameraInfo(cameraInfo));
                // With size 3 and a record size of S bytes, the records are read at base, base+S
                // and base+2S.
                infoHandle = IntPtr.Add(infoHandle, Marshal.SizeOf(typeof(OscarCameraInfo)));
            }

            // Freed only after every CameraInfo has copied its data, including the stream arrays
            // its constructor walks.
            ApiWrapper.oscarFreeCameraInfo(handle);
            return cameraInfoList;
        }

        /// <summary>
        /// Returns a completed task of its own without refreshing when not connected or when a
        /// refresh is pending; the pending refresh keeps its source.
        /// </summary>
        public Task RefreshDvrInfo()
        {
            if (IsConnected == false || refreshOpHandle != 0)
            {
                var ignored = new TaskCompletionSource<object>(this);
                ignored.SetResult(null);
                return ignored.Task;
            }

            // A pending refresh was turned away above, so storing a new source here never replaces
            // an unfinished one.
            refreshSource = new TaskCompletionSource<object>(this);

            // A fresh GCHandle per call is used as the context here; the callback frees it.
            IntPtr context = (IntPtr)GCHandle.Alloc(this);

            int result = ApiWrapper.oscarRefreshDvrInfo(oscarDvrHandle, refreshDelegate, context, ref refreshOpHandle);
            if (result != 0)
            {
                // The per-call handle is freed here, since it is otherwise freed only in
                // RefreshCallback.
                GCHandle.FromIntPtr(context).Free();
                refreshSource.SetException(new ApiException(result, "ApiWrapper.oscarRefreshDvrInfo failed"));
            }

            return refreshSource.Task;
        }

        private static void RefreshCallback(IntPtr context, int result)
        {
            var handle = GCHandle.FromIntPtr(context);
            OscarDvr dvr = (OscarDvr)handle.Target;
            // The target is read before the handle is freed, because a per-call handle has no
            // further use once its callback has run.
            handle.Free();
            if (dvr != null)
            {
                dvr.OnRefreshDone(result);
            }
        }

        void OnRefreshDone(int result)
        {
            // Zeroing the op handle lets the next RefreshDvrInfo start, while refreshSource itself
            // is left set.
            refreshOpHandle = 0;
            if (result != 0)
            {
                refreshSource.SetException(new ApiException(result, "ApiWrapper.oscarRefreshDvrInfo callback failed"));
                return;
            }

            refreshSource.SetResult(null);
        }

        public Task PanTilt(string cameraId, double pan, double tilt)
        {
            var panTiltTask = new TaskCompletionSource<object>(this);
            // A pending move, a missing connection or a live op handle yields an already-completed
            // task, so the move is dropped without an error.
            if (panTiltSource != null || IsConnected == false || panTiltOpHandle != 0)
            {
                panTiltTask.SetResult(null);
                return panTiltTask.Task;
            }

            IntPtr context = (IntPtr)GCHandle.Alloc(this);

            int result = ApiWrapper.oscarPanTilt(oscarDvrHandle, cameraId, pan, tilt, panTiltDelegate, context, ref panTiltOpHandle);
            if (result != 0)
            {
                GCHandle.FromIntPtr(context).Free();
                panTiltTask.SetException(new ApiException(result, "ApiWrapper.oscarPanTilt failed"));
            }
            else
                panTiltSource = panTiltTask;
            return panTiltTask.Task;
        }

        private static void PanTiltCallback(IntPtr context, int result)
        {
            var handle = GCHandle.FromIntPtr(context);
            OscarDvr dvr = (OscarDvr)handle.Target;
            handle.Free();
            if (dvr != null)
            {
                dvr.OnPanTiltDone(result);
            }
        }

        void OnPanTiltDone(int result)
        {
            // Clearing both the op handle and the source reopens PanTilt for the next move.
            panTiltOpHandle = 0;
            if (result != 0)
            {
                panTiltSource.SetException(new ApiException(result, "ApiWrapper.oscarPanTilt callback failed"));
            }
            else
            {
                panTiltSource.SetResult(null);
            }

            panTiltSource = null;
        }

        public Task Zoom(string cameraId, double zoom)
        {
            var zoomTask = new TaskCompletionSource<object>(this);
            // Same gating as PanTilt: a second zoom while one runs completes at once without
            // zooming.
            if (zoomSource != null || IsConnected == false || zoomOpHandle != 0)
            {
                zoomTask.SetResult(null);
                return zoomTask.Task;
            }

            IntPtr context = (IntPtr)GCHandle.Alloc(this);

            int result = ApiWrapper.oscarZoom(oscarDvrHandle, cameraId, zoom, zoomDelegate, context, ref zoomOpHandle);
            if (result != 0)
            {
                GCHandle.FromIntPtr(context).Free();
                zoomTask.SetException(new ApiException(result, "ApiWrapper.oscarZoom failed"));
            }
            else
                zoomSource = zoomTask;
            return zoomTask.Task;
        }

        private static void ZoomCallback(IntPtr context, int result)
        {
            var handle = GCHandle.FromIntPtr(context);
            OscarDvr dvr = (OscarDvr)handle.Target;
            handle.Free();
            if (dvr != null)
            {
                dvr.OnZoomDone(result);
            }
        }

        void OnZoomDone(int result)
        {
            // Clearing the op handle and, below, the source reopens Zoom.
            zoomOpHandle = 0;
            if (result != 0)
            {
                zoomSource.SetException(new ApiException(result, "ApiWrapper.oscarZoom callback failed"));
            }
            else
            {
                zoomSource.SetResult(null);
            }

            zoomSource = null;
        }

        /// <summary>
        /// Starts a video stream from an Oscar DVR.
        /// </summary>
        /// <param name="cameraId">the camera identifier</param>
        /// <param name="streamType">the type of stream to play</param>
        /// <returns>A video stream object</returns>
        public VideoStream CreateStream(string cameraId, OscarStreamType streamType)
        {
            return new VideoStream(this.oscarDvrHandle, cameraId, streamType);
        }

        /// <summary>
        /// Creates a stream that can be used to send audio to cameras on the DVR
        /// </summary>
        /// <param name="cameraIds">Ids of the cameras to forward the audio to</param>
        /// <returns>Object that you can call sendSample(timestamp, data) on</returns>
        public OscarAudioStreamer CreateAudioStreamer(string[] cameraIds)
        {
            return new OscarAudioStreamer(oscarDvrHandle, cameraIds);
        }

        public Task StartExport(string cameraId, OscarStreamType streamType, ulong startTime, long duration, 
                                bool includeAudio, bool limitResolution, int quality, string fileName)
        {
            // Only one clip export at a time per recorder; a second call gets its own faulted
            // task.
            if (exportHandle != 0)
            {
                var failedTask = new TaskCompletionSource<object>(this);
                failedTask.SetException(new Exception("Already exporting..."));
                return failedTask.Task;
            }

            OscarExportOptions exportOptions = new OscarExportOptions();
            // Booleans go to native code as 1 or 0.
            exportOptions.includeAudio = includeAudio ? 1 : 0;
            exportOptions.limitResolution = limitResolution ? 1 : 0;
            exportOptions.quality = quality;
            
            // The options are pinned for the native call, which reads them through their address.
            GCHandle optionsHandle = GCHandle.Alloc(exportOptions, GCHandleType.Pinned);
            // FileMode.Create replaces any existing file of that name; the file is opened before
            // the native call so the first data chunk has somewhere to go, and it is closed again
            // if the call fails.
            outputFile = new FileStream(fileName, FileMode.Create, FileAccess.Write);
            exportSource = new TaskCompletionSource<object>(this);
            // The long-lived gcOscarDvr is the context, not a per-call handle, because the export
            // callback fires once per data chunk and never frees it.
            IntPtr context = (IntPtr)gcOscarDvr;
            int result = ApiWrapper.oscarStartExport(oscarDvrHandle, cameraId, streamType, startTime, duration, optionsHandle.AddrOfPinnedObject(),
                                                     oscarExportCallback, context, ref exportHandle);
            // The pinned options are released as soon as the start call returns, and their address
            // is not valid after this line.
            optionsHandle.Free();
            if (result != 0)
            {
                outputFile.Close();
                outputFile = null;
                exportSource.SetException(new ApiException(result, "ApiWrapper.oscarStartExport failed"));
                var task = exportSource.Task;
                exportSource = null;
                return task;
            }

            return exportSource.Task;            
        }

        private static void OscarExportCallback(IntPtr context, int result, int finished, IntPtr data, int size)
        {
            var handle = GCHandle.FromIntPtr(context);
            OscarDvr dvr = (OscarDvr)handle.Target;
            if (dvr != null)
            {
                dvr.OnExportDone(result, finished, data, size);
            }
        }

        /// <summary>
        /// Called repeatedly with data chunks. Only a call with finished != 0 completes the task and
        /// clears the export handle, or a failure.
        /// </summary>
        void OnExportDone(int result, int finished, IntPtr data, int size)
        {
            // Clearing exportHandle on failure or on the final chunk lets a new export start,
            // while intermediate chunks leave it set.
            if (result != 0 || finished != 0)
                exportHandle = 0;
            if (result != 0)
            {
                Close(outputFile);
                outputFile = null;
                // TrySet is used because CancelExport may already have faulted the source.
                exportSource.TrySetException(new Exception("Export failed with code: " + result));
                return;
            }
            try
            {
                // Trace: chunks of 4096 bytes with finished 0 are each copied and appended, and a
                // last call with finished 1 and size 0 skips the write, then flushes, closes and
                // completes the task; once a failure has nulled outputFile, later chunks are
                // dropped.
                if (size > 0 && outputFile != null)
                {
                    var dataArray = new byte[size];
                    Marshal.Copy(data, dataArray, 0, size);
                    outputFile.Write(dataArray, 0, size);
                }

                if (finished != 0)
                {
                    if (outputFile != null)
                    {
                        outputFile.Flush();
                        outputFile.Close();
                    }
                    outputFile = null;
                    exportSource.TrySetResult(null);
                }
            }
            catch (Exception e)
            {
                // A write or flush error closes the file and faults the task with that exception.
                Close(outputFile);
                outputFile = null;
                exportSource.TrySetException(e);
            }
        }

        /// <summary>
        /// Closes an export's file after a failure. Its unwritten data may fail to flush again, and
        /// that failure is not reported a second time.
        /// </summary>
        static void Close(Stream file)
        {
            try
            {
                file?.Close();
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Faults the task with cancellation right away. A callback already under way leaves the
        /// cancelled task as it is.
        /// </summary>
        public int CancelExport()
        {
            int result = 0;
            if (exportHandle != 0)
            {
                result = ApiWrapper.oscarCancelExport(exportHandle);
                exportSource.SetException(new OperationCanceledException());
                // Clearing the handle here lets a new export start at once.
                exportHandle = 0;
            }

            return result;
        }

        /// <summary>
        /// Writes to a file of its own, so it may run beside a clip export.
        /// </summary>
        public Task StartExportImage(string cameraId, OscarStreamType streamType, ulong startTime, int width, int height, string fileName)
        {
            if (exportImageHandle != 0)
            {
                var failedTask = new TaskCompletionSource<object>(this);
                failedTask.SetException(new Exception("Already exporting Image..."));
                return failedTask.Task;
            }

            // Opened with FileMode.Create before the native call and closed if that call fails, as
            // for clip exports.
            outputImageFile = new FileStream(fileName, FileMode.Create, FileAccess.Write);
            exportImageSource = new TaskCompletionSource<object>(this);

            // Uses gcOscarDvr as context for the same reason as StartExport: the callback may
            // deliver several chunks and does not free it.
            IntPtr context = (IntPtr)gcOscarDvr;
            int result = ApiWrapper.oscarExportImage(oscarDvrHandle, cameraId, streamType, startTime, width, height,
                                                     oscarExportImageCallback, context, ref exportImageHandle);
            if (result != 0)
            {
                outputImageFile.Close();
                outputImageFile = null;
                exportImageSource.SetException(new ApiException(result, "ApiWrapper.oscarExportImage failed"));
                var task = exportImageSource.Task;
                exportImageSource = null;
                return task;
            }

            return exportImageSource.Task;
        }

        private static void OscarExportImageCallback(IntPtr context, int result, int finished, IntPtr data, int size)
        {
            var handle = GCHandle.FromIntPtr(context);
            OscarDvr dvr = (OscarDvr)handle.Target;
            if (dvr != null)
            {
                dvr.OnExportImageDone(result, finished, data, size);
            }
        }

        void OnExportImageDone(int result, int finished, IntPtr data, int size)
        {
            // Same chunk protocol as OnExportDone: the handle clears only on failure or on the
            // finishing call.
            if (result != 0 || finished != 0)
                exportImageHandle = 0;
            if (result != 0)
            {
                Close(outputImageFile);
                outputImageFile = null;
                exportImageSource.TrySetException(new Exception("Image Export failed with code: " + result));
                return;
            }
            try
            {
                if (size > 0 && outputImageFile != null)
                {
                    var dataArray = new byte[size];
                    Marshal.Copy(data, dataArray, 0, size);
                    outputImageFile.Write(dataArray, 0, size);
                }
                if (finished != 0)
                {
                    if (outputImageFile != null)
                    {
                        outputImageFile.Flush();
                        outputImageFile.Close();
                    }
                    outputImageFile = null;
                    // TrySet keeps this from throwing if the source was already completed.
                    exportImageSource.TrySetResult(null);
                }
            }
            catch (Exception e)
            {
                Close(outputImageFile);
                outputImageFile = null;
                exportImageSource.TrySetException(e);
            }
        }

        /// <summary>
        /// Unlike refresh, an invalid state yields a faulted task of its own; a pending read keeps
        /// its source.
        /// </summary>
        public Task<DateTime> GetSystemTime()
        {
            if (!IsConnected || systemTimeOpHandle != 0)
            {
                var refused = new TaskCompletionSource<DateTime>(this);
                refused.SetException(new Exception("ApiWrapper.oscarGetSystemTime is not valid at this time."));
                return refused.Task;
            }

            systemTimeSource = new TaskCompletionSource<DateTime>(this);

            // A per-call context handle, freed by SystemTimeCallback, or below when the start
            // fails.
            IntPtr context = (IntPtr)GCHandle.Alloc(this);

            int result = ApiWrapper.oscarGetSystemTime(oscarDvrHandle, systemTimeDelegate, context, ref systemTimeOpHandle);
            if (result != 0)
            {
                GCHandle.FromIntPtr(context).Free();
                systemTimeSource.SetException(new ApiException(result, "ApiWrapper.oscarGetSystemTime failed"));
            }

            return systemTimeSource.Task;
        }

        private static void SystemTimeCallback(IntPtr context, int result, ulong systemTime)
        {
            var handle = GCHandle.FromIntPtr(context);
            OscarDvr dvr = (OscarDvr)handle.Target;
            handle.Free();
            if (dvr != null)
            {
                dvr.OnSystemTimeDone(result, systemTime);
            }
        }

        void OnSystemTimeDone(int result, ulong systemTime)
        {
            // Zeroing the op handle lets the next GetSystemTime start.
            systemTimeOpHandle = 0;
            if (result != 0)
            {
                systemTimeSource.SetException(new ApiException(result, "ApiWrapper.oscarGetSystemTime callback failed"));
                return;
            }

            // The native time arrives as an unsigned Oscar timestamp and is cast to long for
            // DateTimeUtility.
            systemTimeSource.SetResult(DateTimeUtility.OscarTimestampToDateTime((long)systemTime));
        }

        public DateTime ConvertToDvrTime(DateTime utcTime)
        {
            // Synchronous round trip: the DateTime becomes an Oscar timestamp, native code
            // converts it, and the result is turned back into a DateTime; a non-zero result throws
            // ApiException.
            ulong convertedTime = 0;
            ulong oscarUtcTime = DateTimeUtility.DateTimeToOscarTimestamp(utcTime);
            int result = ApiWrapper.oscarConvertToDvrTime(oscarDvrHandle, oscarUtcTime, ref convertedTime);
            if (result != 0)
                throw new ApiException(result, "ApiWrapper.oscarConvertToDvrTime failed");
            return DateTimeUtility.OscarTimestampToDateTime((long)convertedTime);
        }

        public DateTime ConvertToUtcTime(DateTime dvrTime)
        {
            // Inverse of ConvertToDvrTime, through the same timestamp conversions.
            ulong convertedTime = 0;
            ulong oscarDvrTime = DateTimeUtility.DateTimeToOscarTimestamp(dvrTime);
            int result = ApiWrapper.oscarConvertToUtcTime(oscarDvrHandle, oscarDvrTime, ref convertedTime);
            if (result != 0)
                throw new ApiException(result, "ApiWrapper.oscarConvertToUtcTime failed");
            return DateTimeUtility.OscarTimestampToDateTime((long)convertedTime);
        }
    }
}
