using System;
using System.Runtime.InteropServices;

namespace NORRARO.Vridge.Transmission.Model.External
{
    /// <summary>
    /// The encoder's codec settings interface (codecapi.h), taken from an MFT by cast. Methods are
    /// declared in the interface's order up to SetValue, the one the encoders call.
    /// </summary>
    [ComImport, Guid("901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICodecAPI
    {
        [PreserveSig] int IsSupported([In, MarshalAs(UnmanagedType.LPStruct)] Guid api);
        [PreserveSig] int IsModifiable([In, MarshalAs(UnmanagedType.LPStruct)] Guid api);
        [PreserveSig] int GetParameterRange([In, MarshalAs(UnmanagedType.LPStruct)] Guid api, out object valueMin, out object valueMax, out object steppingDelta);
        [PreserveSig] int GetParameterValues([In, MarshalAs(UnmanagedType.LPStruct)] Guid api, out IntPtr values, out int valuesCount);
        [PreserveSig] int GetDefaultValue([In, MarshalAs(UnmanagedType.LPStruct)] Guid api, out object value);
        [PreserveSig] int GetValue([In, MarshalAs(UnmanagedType.LPStruct)] Guid api, out object value);
        [PreserveSig] int SetValue([In, MarshalAs(UnmanagedType.LPStruct)] Guid api, [In] ref object value);
    }
}
