/*
 * Polls a named shared-memory block on a worker thread, reads a head-pose struct from it under a
 * named mutex, packs it into a float byte buffer and submits it to the head router as FreeTrack
 * data. Start launches the loop. The loop retries CreateMapping every five seconds until the block
 * opens, then calls GetData and GetByte about every 5 ms. The current FreeTrackMode setting
 * decides whether orientation goes out with position.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Requests;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;

namespace NORRARO.Vridge.Transmission.IO.Processing.Tracking.Freetrack
{
    internal class FreeTrackClient
    {
        /// <summary>
        /// The block and the mutex are opened by name, so these strings must match exactly what the
        /// producing process created.
        /// </summary>
        private const string FTMmData = "FT_SharedMem";
        private const string FreetrackMutex = "FT_Mutext";

        private int prevDataID;
        /// <summary>
        /// Counts consecutive reads whose dataid did not change and resets to 0 on fresh data. Once
        /// it passes 20 it is pinned at 100.
        /// </summary>
        private int dlyTrackingOff;

        private MemoryMappedFile hFTMemMap;
        private MemoryMappedViewAccessor pMemData;

        private Mutex hFTMutex;

        private FreeTrackMode FreeTrackMode => VridgeSettings.Current.FreeTrackMode;

        private bool IsInitialized => hFTMemMap != null && pMemData != null;

        private readonly Thread freetrackThread;

        /// <summary>
        /// Only builds the thread; nothing runs until Start, which works once per instance because
        /// a Thread cannot be started twice.
        /// </summary>
        public FreeTrackClient() {
            freetrackThread = new Thread(FreetrackLoop)
            {
                Name = "VRidge-FreeTrack"
            };
        }

        public void Start()
        {
            freetrackThread.Start();
        }

        private void FreetrackLoop()
        {
            // The loop opens and reads the mapping through this second instance, so its fields
            // hold the mapping, mutex and dataid state, not those of the instance that owns the
            // thread.
            var ftClient = new FreeTrackClient();

            var data = new FreeTrackData();

            var packet = new Packet
            {
                Type = PacketType.HeadOrientation
            };

            while (true)
            {
                // Until the mapping opens, each pass calls CreateMapping and waits five seconds
                // after a failure.
                if (ftClient.IsInitialized)
                {
                    var isOperational = ftClient.GetData(ref data);

                    if (isOperational)
                    {
                        // FreeTrackFull sends 24 bytes tagged Positional7DoFEuler. Any other mode
                        // sends 12 bytes of position tagged PositionalPose16, which HeadRouter
                        // treats as position-only.
                        var positionalPose = ftClient.GetByte(data, FreeTrackMode == FreeTrackMode.FreeTrackFull);
                        var freetrackDof = FreeTrackMode == FreeTrackMode.FreeTrackFull ? (int) HeadTrackingRequest.Task.Positional7DoFEuler : (int) HeadTrackingRequest.Task.PositionalPose16;

                        if (positionalPose != null)
                            Router.Instance.Tracking?.Head?.SubmitHeadTrackingData(freetrackDof, positionalPose, TrackingSampleSource.FreeTrack);
                        Thread.Sleep(5);
                    }
                }
                else
                {
                    var hasMappedMemory = ftClient.CreateMapping();
                    if (!hasMappedMemory)
                        Thread.Sleep(5000);
                }

            }
        }

        private bool CreateMapping()
        {
            if (pMemData != null)
                return true;
            try
            {
                hFTMemMap = MemoryMappedFile.OpenExisting(FTMmData, MemoryMappedFileRights.ReadWrite);
            }
            catch (System.IO.FileNotFoundException)
            {
                // OpenExisting throws this while no process has created the block, so it counts as
                // not available yet.
                return false;
            }

            if (hFTMemMap != null)
            {
                {
                    // The view spans exactly the marshalled size of FTMemMap, which is what
                    // ReadSequence reads from offset 0.
                    pMemData = hFTMemMap.CreateViewAccessor(0, Marshal.SizeOf(new FTMemMap()), MemoryMappedFileAccess.ReadWrite);
                    hFTMutex = new Mutex(false, FreetrackMutex);
                }
                return true;
            }
            return false;
        }

        private bool GetData(ref FreeTrackData data)
        {
            if (!this.CreateMapping())
                return false;
            if (this.hFTMutex != null)
            {
                // Waits at most 5 ms. On timeout the read is skipped, data keeps its previous
                // contents and the method still returns true, so the caller submits the old sample
                // again.
                if (this.hFTMutex.WaitOne(5))
                {
                    if (this.pMemData != null)
                    {
                        FTMemMap ftMemMap = this.ReadSequence(this.pMemData);
                        if (this.prevDataID != ftMemMap.data.dataid)
                        {
                            data = ftMemMap.data;
                            this.dlyTrackingOff = 0;
                        } else
                        {
                            ++this.dlyTrackingOff;
                            if (this.dlyTrackingOff > 20)
                                this.dlyTrackingOff = 100;
                        }
                        this.prevDataID = ftMemMap.data.dataid;
                    }
                    this.hFTMutex.ReleaseMutex();
                }
            }
            return true;
        }

        private byte[] GetByte(FreeTrackData data, bool withOrientation)
        {
            byte[] buffer;

            if (withOrientation)
            {
                // Six floats: pitch negated, yaw, roll, then X, Y and Z each divided by 1000. This
                // is the layout PosePair reads for Positional7DoFEuler; for example X = 250 is
                // sent as 0.25.
                buffer = new byte[6 * sizeof(float)];
                Array.Copy(BitConverter.GetBytes(-data.Pitch), buffer, 4);
                Array.Copy(BitConverter.GetBytes(data.Yaw), 0, buffer, 4, 4);
                Array.Copy(BitConverter.GetBytes(data.Roll), 0, buffer, 8, 4);
                Array.Copy(BitConverter.GetBytes(data.X / 1000.0f), 0, buffer, 12, 4);
                Array.Copy(BitConverter.GetBytes(data.Y / 1000.0f), 0, buffer, 16, 4);
                Array.Copy(BitConverter.GetBytes(data.Z / 1000.0f), 0, buffer, 20, 4);
            }
            else
            {
                buffer = new byte[3 * sizeof(float)];
                Array.Copy(BitConverter.GetBytes(data.X / 1000.0f), 0, buffer, 0, 4);
                Array.Copy(BitConverter.GetBytes(data.Y / 1000.0f), 0, buffer, 4, 4);
                Array.Copy(BitConverter.GetBytes(data.Z / 1000.0f), 0, buffer, 8, 4);
            }

            return buffer;
        }

        private FTMemMap ReadSequence(MemoryMappedViewAccessor accessor)
        {
            // Copies the view bytes into a managed array, then into unmanaged memory, and marshals
            // that into the struct. The finally frees the unmanaged block even if marshalling
            // throws.
            int size = Marshal.SizeOf(typeof(FTMemMap));
            byte[] data = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                accessor.ReadArray(0, data, 0, data.Length);
                Marshal.Copy(data, 0, ptr, size);
                return (FTMemMap)Marshal.PtrToStructure(ptr, typeof(FTMemMap));
            } finally
            {
                Marshal.FreeHGlobal(ptr);
                ptr = IntPtr.Zero;
            }
        }
    }
}
