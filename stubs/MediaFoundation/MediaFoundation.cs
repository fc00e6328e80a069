// Stand-in for Media Foundation as the MediaFoundation.NET wrapper (MFNet 2.x: namespaces
// MediaFoundation, MediaFoundation.Misc, MediaFoundation.Transform) reaches it over mfplat.dll.
// Neither is served here. It answers as a Media Foundation platform with no encoder installed:
// MFTEnumEx finds no transform, so no IMFTransform is ever activated. Media types, samples and
// memory buffers are real in-process objects. Only the members the project calls are here.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MediaFoundation.Misc;
using MediaFoundation.Transform;

namespace MediaFoundation
{
    public static class MFExtern
    {
        const int MF_VERSION = 0x20070;
        internal const int S_OK = 0, E_INVALIDARG = unchecked((int)0x80070057);
        internal const int MF_E_BAD_STARTUP_VERSION = unchecked((int)0xC00D36E3);
        internal const int MF_E_INVALIDINDEX = unchecked((int)0xC00D36BF);
        internal const int MF_E_ATTRIBUTENOTFOUND = unchecked((int)0xC00D36E6);
        internal const int MF_E_BUFFERTOOSMALL = unchecked((int)0xC00D36B1);
        internal const int MF_E_INVALIDTYPE = unchecked((int)0xC00D36B4);

        /// <summary>
        /// Flags are ignored in this stub, whereas Media Foundation uses them to choose a lite
        /// startup or to skip the socket library.
        /// </summary>
        public static int MFStartup(int version, int flags) => version == MF_VERSION ? S_OK : MF_E_BAD_STARTUP_VERSION;

        public static int MFShutdown() => S_OK;

        /// <summary>No encoder, decoder or other transform is registered on this platform.</summary>
        public static int MFTEnumEx(Guid guidCategory, MFT_EnumFlag flags, MFTRegisterTypeInfo inputType,
            MFTRegisterTypeInfo outputType, out IMFActivate[] activates, out int count)
        {
            activates = new IMFActivate[0];
            count = 0;
            return S_OK;
        }

        public static int MFCreateMediaType(out IMFMediaType mediaType)
        {
            mediaType = new AttributeStore();
            return S_OK;
        }

        /// <summary>Packs width and height into the UINT64 attribute, width in the high 32 bits.</summary>
        public static int MFSetAttributeSize(IMFAttributes attributes, Guid key, int width, int height) =>
            attributes.SetUINT64(key, ((long)width << 32) | (uint)height);

        public static int MFSetAttributeRatio(IMFAttributes attributes, Guid key, int numerator, int denominator) =>
            attributes.SetUINT64(key, ((long)numerator << 32) | (uint)denominator);

        public static int MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer)
        {
            buffer = new MemoryBuffer(maxLength);
            return S_OK;
        }

        public static int MFCreateSample(out IMFSample sample)
        {
            sample = new Sample();
            return S_OK;
        }
    }

    public static class MFAttributesClsid
    {
        public static readonly Guid MF_MT_MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        public static readonly Guid MF_MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        public static readonly Guid MF_MT_AVG_BITRATE = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
        public static readonly Guid MF_MT_INTERLACE_MODE = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        public static readonly Guid MF_MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
        public static readonly Guid MF_MT_FRAME_RATE = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        public static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        public static readonly Guid MF_MT_MPEG2_PROFILE = new Guid("ad76a80b-2d5c-4e0b-b375-64e520137036");
        public static readonly Guid MFT_FRIENDLY_NAME_Attribute = new Guid("314ffbae-5b41-4c95-9c19-4e7d586face3");
        public static readonly Guid MF_LOW_LATENCY = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee");
        public static readonly Guid MF_TRANSFORM_ASYNC_UNLOCK = new Guid("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    }

    public static class MFMediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
        public static readonly Guid H264 = new Guid("34363248-0000-0010-8000-00aa00389b71");
        public static readonly Guid HEVC = new Guid("43564548-0000-0010-8000-00aa00389b71");
        public static readonly Guid NV12 = new Guid("3231564e-0000-0010-8000-00aa00389b71");
    }

    public static class MFTransformCategory
    {
        public static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new Guid("f79eac7d-e545-4387-bdee-d647d7bde42a");
    }

    public enum MFASync { None = 0 }

    public enum MFAsyncCallbackQueue { MultiThreaded = 5 }

    public enum MediaEventType { MEError = 1, METransformNeedInput = 601, METransformHaveOutput = 602 }

    [Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
    public interface IMFAttributes
    {
        int GetGUID(Guid key, out Guid value);
        int SetGUID(Guid key, Guid value);
        int SetUINT32(Guid key, int value);
        int SetUINT64(Guid key, long value);
        int GetBlob(Guid key, byte[] buffer, int bufferSize, out int blobSize);
        int SetBlob(Guid key, byte[] buffer, int bufferSize);
        int GetAllocatedString(Guid key, out string value, out int length);
    }

    [Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
    public interface IMFMediaType : IMFAttributes { }

    [Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
    public interface IMFActivate : IMFAttributes
    {
        int ActivateObject(Guid riid, out object ppv);
    }

    [Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
    public interface IMFSample : IMFAttributes
    {
        int GetBufferByIndex(int index, out IMFMediaBuffer buffer);
        int AddBuffer(IMFMediaBuffer buffer);
        int SetSampleTime(long sampleTime);
        int SetSampleDuration(long sampleDuration);
    }

    [Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
    public interface IMFMediaBuffer
    {
        int Lock(out IntPtr buffer, out int maxLength, out int currentLength);
        int Unlock();
        int GetCurrentLength(out int currentLength);
        int SetCurrentLength(int currentLength);
    }

    [Guid("97ec2ea4-0e42-4937-97ac-9d6d328824e1")]
    public interface IMFShutdown
    {
        int Shutdown();
    }

    [Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d")]
    public interface IMFMediaEventGenerator
    {
        int BeginGetEvent(IMFAsyncCallback callback, object state);
        int EndGetEvent(IMFAsyncResult result, out IMFMediaEvent mediaEvent);
    }

    [Guid("df598932-f10c-4e39-bba2-c308f101daa3")]
    public interface IMFMediaEvent
    {
        int GetType(out MediaEventType eventType);
        int GetValue(PropVariant value);
        int GetStatus(out int status);
    }

    [Guid("a27003cf-2354-4f2a-8d6a-ab7cff15437e")]
    public interface IMFAsyncCallback
    {
        int GetParameters(out MFASync flags, out MFAsyncCallbackQueue queue);
        int Invoke(IMFAsyncResult asyncResult);
    }

    [Guid("ac6b7889-0740-4d51-8619-905994a55cc6")]
    public interface IMFAsyncResult { }

    /// <summary>The attribute store behind media types and samples.</summary>
    class AttributeStore : IMFMediaType
    {
        readonly Dictionary<Guid, object> values = new Dictionary<Guid, object>();

        int Get<T>(Guid key, out T value)
        {
            lock (values)
            {
                value = default;
                if (!values.TryGetValue(key, out var v)) return MFExtern.MF_E_ATTRIBUTENOTFOUND;
                if (!(v is T t)) return MFExtern.MF_E_INVALIDTYPE;
                value = t;
                return MFExtern.S_OK;
            }
        }

        int Set(Guid key, object value)
        {
            lock (values) values[key] = value;
            return MFExtern.S_OK;
        }

        public int GetGUID(Guid key, out Guid value) => Get(key, out value);
        public int SetGUID(Guid key, Guid value) => Set(key, value);
        public int SetUINT32(Guid key, int value) => Set(key, value);
        public int SetUINT64(Guid key, long value) => Set(key, value);

        public int SetBlob(Guid key, byte[] buffer, int bufferSize)
        {
            var blob = new byte[bufferSize];
            Buffer.BlockCopy(buffer, 0, blob, 0, bufferSize);
            return Set(key, blob);
        }

        public int GetBlob(Guid key, byte[] buffer, int bufferSize, out int blobSize)
        {
            var hr = Get(key, out byte[] blob);
            blobSize = blob?.Length ?? 0;
            if (hr != MFExtern.S_OK) return hr;
            // A buffer that is too small gives MF_E_BUFFERTOOSMALL here, while the Media
            // Foundation attribute store answers E_NOT_SUFFICIENT_BUFFER. blobSize still reports
            // the needed length.
            if (bufferSize < blob.Length) return MFExtern.MF_E_BUFFERTOOSMALL;
            Buffer.BlockCopy(blob, 0, buffer, 0, blob.Length);
            return MFExtern.S_OK;
        }

        public int GetAllocatedString(Guid key, out string value, out int length)
        {
            var hr = Get(key, out value);
            length = value?.Length ?? 0;
            return hr;
        }
    }

    class Sample : AttributeStore, IMFSample, IDisposable
    {
        /// <summary>
        /// Disposing the sample only clears this list and does not dispose the buffers. A
        /// MemoryBuffer's memory is then freed only by its own Dispose or finalizer, whereas in
        /// Media Foundation a buffer is freed as soon as the last reference to it, such as the
        /// sample's, is released.
        /// </summary>
        readonly List<IMFMediaBuffer> buffers = new List<IMFMediaBuffer>();
        long time, duration;

        public int GetBufferByIndex(int index, out IMFMediaBuffer buffer)
        {
            buffer = index >= 0 && index < buffers.Count ? buffers[index] : null;
            return buffer == null ? MFExtern.MF_E_INVALIDINDEX : MFExtern.S_OK;
        }

        public int AddBuffer(IMFMediaBuffer buffer)
        {
            if (buffer == null) return MFExtern.E_INVALIDARG;
            buffers.Add(buffer);
            return MFExtern.S_OK;
        }

        public int SetSampleTime(long sampleTime) { time = sampleTime; return MFExtern.S_OK; }
        public int SetSampleDuration(long sampleDuration) { duration = sampleDuration; return MFExtern.S_OK; }

        /// <summary>The last release: the sample lets go of its buffers.</summary>
        public void Dispose() => buffers.Clear();
    }

    /// <summary>A block of unmanaged memory, as MFCreateMemoryBuffer allocates it.</summary>
    class MemoryBuffer : IMFMediaBuffer, IDisposable
    {
        readonly int maxLength;
        IntPtr memory;
        int currentLength;

        public MemoryBuffer(int maxLength)
        {
            this.maxLength = maxLength;
            memory = Marshal.AllocHGlobal(maxLength);
        }

        public int Lock(out IntPtr buffer, out int maxLength, out int currentLength)
        {
            buffer = memory;
            maxLength = this.maxLength;
            currentLength = this.currentLength;
            return MFExtern.S_OK;
        }

        public int Unlock() => MFExtern.S_OK;

        public int GetCurrentLength(out int currentLength)
        {
            currentLength = this.currentLength;
            return MFExtern.S_OK;
        }

        public int SetCurrentLength(int currentLength)
        {
            if (currentLength < 0 || currentLength > maxLength) return MFExtern.E_INVALIDARG;
            this.currentLength = currentLength;
            return MFExtern.S_OK;
        }

        public void Dispose()
        {
            if (memory != IntPtr.Zero) Marshal.FreeHGlobal(memory);
            memory = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }

        ~MemoryBuffer() => Dispose();
    }
}

namespace MediaFoundation.Misc
{
    public static class MFError
    {
        /// <summary>The system's text for an HRESULT, as FormatMessage would give it.</summary>
        public static string GetErrorText(int hr) =>
            $"0x{hr:X8}: " + (hr == 0 ? "The operation completed successfully." : Marshal.GetExceptionForHR(hr)?.Message);
    }

    /// <summary>
    /// This stub's PropVariant holds no value, so nothing can be read from it. The wrapper's
    /// PropVariant carries a PROPVARIANT's type and value and has accessors for both.
    /// </summary>
    public class PropVariant { }

    public class MFInt
    {
        int value;

        public MFInt() { }
        public MFInt(int value) { this.value = value; }
        public int ToInt32() => value;
    }

    public static class COMBase
    {
        /// <summary>
        /// Releases one reference and returns the count left. The platform's own objects here are
        /// managed ones held by one reference: releasing it frees them.
        /// </summary>
        public static int SafeRelease(object obj)
        {
            if (obj == null) return 0;
            if (Marshal.IsComObject(obj)) return Marshal.ReleaseComObject(obj);
            (obj as IDisposable)?.Dispose();
            return 0;
        }
    }
}

namespace MediaFoundation.Transform
{
    [Flags]
    public enum MFT_EnumFlag
    {
        None = 0, SyncMFT = 0x1, AsyncMFT = 0x2, Hardware = 0x4, FieldOfUse = 0x8, LocalMFT = 0x10,
        TranscodeOnly = 0x20, SortAndFilter = 0x40, All = 0x3F
    }

    [StructLayout(LayoutKind.Sequential)]
    public class MFTRegisterTypeInfo
    {
        public Guid guidMajorType;
        public Guid guidSubtype;
    }

    public enum MFTMessageType { NotifyEndOfStream = 0x10000001, NotifyStartOfStream = 0x10000003 }

    public enum MFTSetTypeFlags { None = 0 }

    public enum MFTProcessOutputFlags { None = 0 }

    public enum ProcessOutputStatus { None = 0 }

    [StructLayout(LayoutKind.Sequential)]
    public struct MFTOutputDataBuffer
    {
        public int dwStreamID;
        public IntPtr pSample;
        public int dwStatus;
        public IntPtr pEvents;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MFTInputStreamInfo
    {
        public long hnsMaxLatency;
        public int dwFlags, cbSize, cbMaxLookahead, cbAlignment;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MFTOutputStreamInfo
    {
        public int dwFlags, cbSize, cbAlignment;
    }

    [Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
    public interface IMFTransform
    {
        int GetStreamCount(MFInt inputStreams, MFInt outputStreams);
        int GetStreamIDs(int inputIdsSize, int[] inputIds, int outputIdsSize, int[] outputIds);
        int GetInputStreamInfo(int inputStreamId, out MFTInputStreamInfo streamInfo);
        int GetOutputStreamInfo(int outputStreamId, out MFTOutputStreamInfo streamInfo);
        int GetAttributes(out IMFAttributes attributes);
        int GetInputAvailableType(int inputStreamId, int typeIndex, out IMFMediaType type);
        int GetOutputAvailableType(int outputStreamId, int typeIndex, out IMFMediaType type);
        int SetInputType(int inputStreamId, IMFMediaType type, MFTSetTypeFlags flags);
        int SetOutputType(int outputStreamId, IMFMediaType type, MFTSetTypeFlags flags);
        int ProcessMessage(MFTMessageType message, IntPtr param);
        int ProcessInput(int inputStreamId, IMFSample sample, int flags);
        int ProcessOutput(MFTProcessOutputFlags flags, int outputBufferCount, MFTOutputDataBuffer[] outputSamples,
            out ProcessOutputStatus status);
    }
}
