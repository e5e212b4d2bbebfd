using ApiDefs;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CysaRio
{
    /// <summary>
    /// Sends audio samples to one or more cameras. By default it uses 16-bit little-endian PCM at
    /// 8000 Hz.
    /// </summary>
    public class OscarAudioStreamer : DisposableBase
    {
        private readonly uint oscarStreamerHandle;
        private const OscarCodecType defaultCodec = OscarCodecType.PCM_S16LE;
        private const uint defaultSampleRate = 8000;
        private readonly int sampleRate;
        public int SampleRate { get { return sampleRate; } }
        private readonly OscarCodecType codec;
        public OscarCodecType Codec { get { return codec; } }
        /// <summary>
        /// Kept in a field so the delegate stays reachable while native code may call it.
        /// </summary>
        readonly OscarCallback onErrorDelegate = new OscarCallback(OnErrorCallback);
        GCHandle gcHandleThis;
        /// <summary>
        /// The last error the native layer reported, which the next sendSample throws.
        /// </summary>
        int streamError;

        internal OscarAudioStreamer(uint oscarDvrHandle, string[] cameraIds) : this(oscarDvrHandle, cameraIds, defaultCodec, defaultSampleRate)
        {
        }

        internal OscarAudioStreamer(uint oscarDvrHandle, string[] cameraIds, OscarCodecType codecType, uint sampleRate)
        {
            // The GCHandle is the native callback context, so the error callback can find this
            // instance. Dispose frees it, or a failed creation.
            gcHandleThis = GCHandle.Alloc(this);
            codec = codecType;
            this.sampleRate = (int)sampleRate;
            // Called with an empty cameraIds array, this passes a count of zero. A null array
            // throws before the native call.
            int result = ApiWrapper.oscarCreateAudioStreamer(oscarDvrHandle, cameraIds, (uint)cameraIds.Length, codecType, sampleRate,
                onErrorDelegate, (IntPtr)gcHandleThis, ref oscarStreamerHandle);
            if (result != 0)
            {
                gcHandleThis.Free();
                throw new ApiException(result, "ApiWrapper.oscarCreateAudioStreamer Failed");
            }
        }

        /// <summary>
        /// The timestamp goes through the shared Oscar timestamp conversion. The length sent is the
        /// whole data array. An error that the native layer reported since the last call is thrown
        /// instead of sending.
        /// </summary>
        public void sendSample(DateTime timestamp, byte[] data)
        {
            int error = Interlocked.Exchange(ref streamError, 0);
            if (error != 0)
                throw new ApiException(error, "OscarAudioStreamer error");
            ulong oscarTimestamp = DateTimeUtility.DateTimeToOscarTimestamp(timestamp);
            int result = ApiWrapper.oscarSendAudioSample(oscarStreamerHandle, oscarTimestamp, data, (uint)data.Length);
            if (result != 0)
                throw new ApiException(result, "ApiWrapper.oscarSendAudioSample Failed");
        }

        /// <summary>
        /// Runs on whatever thread native code uses, so OnError only keeps the error for the caller
        /// of sendSample.
        /// </summary>
        private static void OnErrorCallback(IntPtr context, int result)
        {
            var handle = GCHandle.FromIntPtr(context);
            OscarAudioStreamer streamer = (OscarAudioStreamer)handle.Target;
            if (streamer != null)
            {
                streamer.OnError(result);
            }
        }

        void OnError(int result)
        {
            streamError = result;
        }

        protected override void OnDisposeManagedResources()
        {
            int result = ApiWrapper.oscarDestroyAudioStreamer(oscarStreamerHandle);
            if (result != 0)
                throw new ApiException(result, "ApiWrapper.oscarDestroyAudioStreamer Failed");
            gcHandleThis.Free();
        }
    }
}
