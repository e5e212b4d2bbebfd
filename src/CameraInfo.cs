/*
 * Copies one native camera record into a managed object, including its variable-length list of
 * streams. The constructor takes the record already marshalled from native memory and copies its
 * scalar fields. It then walks the unmanaged stream array the record points to and builds one
 * StreamDefinitions per entry.
 */
using ApiDefs;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CysaRio
{
    public class CameraInfo
    {
        public CameraInfo(OscarCameraInfo cameraInfoParam)
        {
            Id = cameraInfoParam.id;
            Name = cameraInfoParam.name;
            IpAddress = cameraInfoParam.ipAddress;
            IntegrationId = cameraInfoParam.integrationId;
            Manufacturer = cameraInfoParam.manufacturer;
            Model = cameraInfoParam.model;
            Audio = cameraInfoParam.audio;
            AccessUrl = cameraInfoParam.accessUrl;
            PtzEnabled = cameraInfoParam.ptzEnabled;
            AfzEnabled = cameraInfoParam.afzEnabled;
            FocusEnabled = cameraInfoParam.focusEnabled;
            HiddenEnabled = cameraInfoParam.hiddenEnabled;
            MotionDetection = cameraInfoParam.motionDetection;
            Protocol = cameraInfoParam.protocol;
            Status = cameraInfoParam.status;

            // numStreams entries are read from consecutive slots; a count of zero or less leaves
            // Streams empty.
            for (int i = 0; i < cameraInfoParam.numStreams; i++)
            {
                StreamInfo streamInfo = (StreamInfo)Marshal.PtrToStructure(cameraInfoParam.streamInfo, typeof(StreamInfo));
                // The native numeric stream type is cast straight to OscarStreamType, and the
                // strings are copied as marshalled.
                streams.Add(new StreamDefinitions()
                { Type = (OscarStreamType)streamInfo.type,
                  Name = streamInfo.name,
                  RtspUrl = streamInfo.rtspUrl,
                });
                // The streamInfo pointer on the parameter serves as the cursor and moves by the
                // marshalled size of StreamInfo, so with two streams starting at address p the
                // reads happen at p and at p + SizeOf(StreamInfo).
                cameraInfoParam.streamInfo = IntPtr.Add(cameraInfoParam.streamInfo, Marshal.SizeOf(typeof(StreamInfo)));
            }
        }

        private readonly List<StreamDefinitions> streams = new List<StreamDefinitions>();

        public string Id { get; set; }

        public string Name { get; set; }

        public string IpAddress { get; set; }

        public int IntegrationId { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        /// <summary>
        /// Returns the internal list itself, not a copy, so a caller's changes are seen by every
        /// holder of this object.
        /// </summary>
        public List<StreamDefinitions> Streams { get { return streams; } }

        public bool Audio { get; set; }

        /// <summary>
        /// Not filled by the constructor, so it stays null until set.
        /// </summary>
        public string State { get; set; }

        public string AccessUrl { get; set; }

        public bool PtzEnabled { get; set; }

        public bool AfzEnabled { get; set; }

        public bool FocusEnabled { get; set; }

        public bool HiddenEnabled { get; set; }

        public bool MotionDetection { get; set; }

        public string Protocol { get; set; }

        public string Status { get; set; }

    }
}
