/*
 * Reads head-tracking samples that another process publishes in a named shared-memory block
 * guarded by a named mutex. FTGetData opens the mapping itself if needed, copies the block out
 * under the mutex, and passes the sample on only when its data id has changed since the last read.
 * The static GetByte packs a sample into 12 or 24 bytes of floats.
 */
namespace NORRARO.Vridge.API.Server {
  using System;
  using System.IO;
  using System.IO.MemoryMappedFiles;
  using System.Runtime.InteropServices;
  using System.Threading;

  /// <summary>
  ///   http://www.free-track.net/english/ft2/index.php?page=section4
  /// </summary>
  internal class FreeTrackClient {
    private const string FREETRACK_MUTEX = "FT_Mutext";
    private int              prevDataID;
    private int              dlyTrackingOff;
    private bool             tracking;
    private MemoryMappedFile hFTMemMap;
    private MemoryMappedViewAccessor pMemData;
    private Mutex hFTMutex;
    private TFreeTrackData  newestdata;

    const string FT_MM_DATA = "FT_SharedMem";
    public bool IsInitialized {
      get { return hFTMemMap != null && pMemData!=null; }
    }

    /// <summary>
    /// Returns true at once when the view already exists, and false while no process has created
    /// the block.
    /// </summary>
    public bool FTCreateMapping() {
      if (pMemData != null)
        return true;
      try {
        hFTMemMap = MemoryMappedFile.OpenExisting(FT_MM_DATA, MemoryMappedFileRights.ReadWrite);
      } catch (FileNotFoundException) {
        return false;
      }
      if (hFTMemMap != null) {
        pMemData = hFTMemMap.CreateViewAccessor(0, Marshal.SizeOf(new FTMemMap()), MemoryMappedFileAccess.ReadWrite);
        hFTMutex = new Mutex(false, FREETRACK_MUTEX);
        tracking = true;
        return true;
      }
      return false;
    }

    public bool FTGetData(ref TFreeTrackData data) {
      if (!FTCreateMapping())
        return false;
      // Waits at most 5 ms for the mutex; on timeout nothing is read, data is left untouched, and
      // the method still returns true.
      if (hFTMutex != null && hFTMutex.WaitOne(5)) {
        if (pMemData != null) {
          FTMemMap map = ReadSequence(pMemData);

          if (map.data.dataid != prevDataID) {
            data = map.data;
            dlyTrackingOff = 0;
          } else {
            dlyTrackingOff++;
            // An unchanged id counts as stale: after 21 stale reads in a row the counter passes
            // 20, is pinned at 100, and tracking is cleared.
            if (dlyTrackingOff > 20) {
              dlyTrackingOff = 100;
              tracking = false;
            }
          }
          prevDataID = map.data.dataid;
        }
        hFTMutex.ReleaseMutex();
      }
      return true;
    }

    /// <summary>
    /// PtrToStructure needs a pointer, so the block goes from the view to a managed array, then to
    /// unmanaged memory, then to the struct; the finally frees that memory even when marshaling
    /// throws.
    /// </summary>
    private static FTMemMap ReadSequence(MemoryMappedViewAccessor accessor) {
      var  size   = Marshal.SizeOf(typeof(FTMemMap));
      var  buffer = new byte[size];
      var  handle = Marshal.AllocHGlobal(size);
      try {
        // Read the buffer
        accessor.ReadArray(0, buffer, 0, buffer.Length);

        // All these manipulations are required
        //  to convert your buffer into your structure
        Marshal.Copy(buffer, 0, handle, size);
        return (FTMemMap)Marshal.PtrToStructure(handle, typeof(FTMemMap));
      } finally {
        // Don't forget to release the space ;)
        Marshal.FreeHGlobal(handle);
        handle = IntPtr.Zero;
      }
    }

    /// <summary>
    /// Reverse path: struct to unmanaged memory to array, written over the block from offset 0.
    /// </summary>
    private static void WriteSequence(MemoryMappedViewAccessor accessor, FTMemMap seq) {
      // Don't forget to do this in a try / finally
      //  so even if there is Exceptions, the unmanaged
      //  memory gets released
      var  size   = Marshal.SizeOf(typeof(FTMemMap));
      var  buffer = new byte[size];

      // allocating Unmanaged Memory
      var handle = Marshal.AllocHGlobal(size);
      try {
        // Here we Convert our struct to an unmanaged buffer
        Marshal.StructureToPtr(seq, handle, false);
        Marshal.Copy(handle, buffer, 0, size);
        accessor.WriteArray(0, buffer, 0, buffer.Length);
      } finally {
        // Don't forget to release the space ;)
        Marshal.FreeHGlobal(handle);
        handle = IntPtr.Zero;
      }
    }

    /// <summary>
    /// Floats in machine byte order: -Pitch, Yaw, Roll, X, Y, Z (24 bytes) with orientation,
    /// otherwise X, Y, Z (12 bytes). Positions are divided by 1000, so X = 250 becomes 0.25f.
    /// </summary>
    public static byte[] GetByte(TFreeTrackData data, bool withOrientation) {
      byte[] b;
      if (withOrientation) {
        b = new byte[6 * 4];
        Array.Copy(BitConverter.GetBytes(-data.Pitch), b,  4);
        Array.Copy(BitConverter.GetBytes( data.Yaw), 0,  b,  4, 4);
        Array.Copy(BitConverter.GetBytes( data.Roll), 0,  b,  8, 4);
        Array.Copy(BitConverter.GetBytes(data.X / 1000f), 0, b, 12, 4);
        Array.Copy(BitConverter.GetBytes(data.Y / 1000f), 0, b, 16, 4);
        Array.Copy(BitConverter.GetBytes(data.Z / 1000f), 0, b, 20, 4);
      } else {
        b = new byte[3 * 4];
        Array.Copy(BitConverter.GetBytes(data.X / 1000f), 0, b, 0, 4);
        Array.Copy(BitConverter.GetBytes(data.Y / 1000f), 0, b, 4, 4);
        Array.Copy(BitConverter.GetBytes(data.Z / 1000f), 0, b, 8, 4);
      }
      return b;
    }

  }
}
