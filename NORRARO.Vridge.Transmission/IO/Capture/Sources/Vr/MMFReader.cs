using System.IO.MemoryMappedFiles;

namespace NORRARO.Vridge.Transmission.IO.Capture.Sources.Vr;

/// <summary>
/// Reads the frame data that the driver writes into the shared memory it names: 64 bytes (a 4x4
/// float pose matrix) for each of its frame textures.
/// </summary>
internal class MMFReader
{
    private const int SlotSize = 64;

    private readonly MemoryMappedViewAccessor view;

    public MMFReader(string mapName)
    {
        view = MemoryMappedFile.OpenExisting(mapName, MemoryMappedFileRights.Read)
            .CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
    }

    public byte[] GetArray(int offset)
    {
        var data = new byte[SlotSize];
        view.ReadArray(offset, data, 0, data.Length);
        return data;
    }
}
