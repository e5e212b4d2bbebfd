/*
 * Holds one native cloud session opened on an Oscar context with a cloud URL, a STUN server and
 * credentials, and connects recorders through it. The constructor throws ApiException if the
 * native create fails, so no object exists to dispose. StartConnectCloudDvr builds an OscarDvr
 * from company and device ids and waits for its connect on this session's handle.
 */
using ApiDefs;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace CysaRio
{
    public class CloudSession : DisposableBase
    {
        private readonly uint cloudSessionHandle;

        private GCHandle cloudSessionGcHandle;

        internal CloudSession(uint oscarContextHandle, string cloudUrl, string stunServer, string companyId, string userName, string password)
        {
            int result = ApiWrapper.oscarCreateCloudSession(oscarContextHandle, cloudUrl, stunServer, companyId, userName, password, ref cloudSessionHandle);
            if (result != 0)
                throw new ApiException(result, "ApiWrapper.oscarCreateCloudSession failed");

            // This handle stays allocated until dispose frees it.
            cloudSessionGcHandle = GCHandle.Alloc(cloudSessionHandle);
        }

        /// <summary>
        /// If the native destroy fails this throws, after the GCHandle below is freed.
        /// </summary>
        protected override void OnDisposeManagedResources()
        {
            int result = ApiWrapper.oscarDestroyCloudSession(cloudSessionHandle);
            cloudSessionGcHandle.Free();
            if (result != 0)
                throw new ApiException(result, "ApiWrapper.oscarDestroyCloudSession failed");
        }

        public async Task<OscarDvr> StartConnectCloudDvr(string companyId, string deviceId)
        {
            var dvr = new OscarDvr(companyId, deviceId);
            // A failed connect rethrows here, so no recorder is returned.
            await dvr.StartConnectCloudDvr(cloudSessionHandle);            
            return dvr;
        }
    }
}
