/*
 * Converts between byte arrays and marshaled structs, and between objects and protobuf-net bytes
 * through a MemoryStream.
 */
namespace NORRARO.Vridge.API.Server {
  using System.IO;
  using System.Runtime.InteropServices;
  using Newtonsoft.Json;
  using ProtoBuf;

  public static class Helpers {

    public static T ByteArrayToStruct<T>(byte[] data) {
      // Pinning keeps the address fixed while PtrToStructure reads it; data must hold at least the
      // struct's marshaled size.
      var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
      var res    = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
      handle.Free();
      return res;
    }

    public static byte[] StructToByteArray(object str)
    {
      var size  = Marshal.SizeOf(str);
      var arr = new byte[size];

      // Marshals through a temporary unmanaged buffer of Marshal.SizeOf bytes, then copies that
      // into the result.
      var ptr = Marshal.AllocHGlobal(size);
      Marshal.StructureToPtr(str, ptr, false);
      Marshal.Copy(ptr, arr, 0, size);
      Marshal.FreeHGlobal(ptr);
      return arr;
    }

    public static byte[] ProtoSerialize(object obj)
    {
      using (var ms = new MemoryStream()) {
        Serializer.Serialize(ms, obj);
        return ms.ToArray();
      }
    }

    public static T ProtoDeserialize<T>(byte[] array)
    {
      using (var ms = new MemoryStream(array)) {
        return Serializer.Deserialize<T>(ms);
      }
    }

  }
}
