namespace GenericHid
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// contains the declarations of the hid.dll and kernel32.dll functions
    /// that USBHIDCommunication uses to open a HID and exchange reports with it
    /// </summary>
    ///
    internal sealed class Hid
    {
        /// <summary>
        /// These are combined with | for dwDesiredAccess. The type is UInt32 because GENERIC_READ
        /// has the top bit set and does not fit an Int32.
        /// </summary>
        internal const UInt32 GENERIC_READ = 0x80000000;
        internal const UInt32 GENERIC_WRITE = 0x40000000;
        internal const Int32 FILE_SHARE_READ = 0x00000001;
        internal const Int32 FILE_SHARE_WRITE = 0x00000002;
        internal const Int32 OPEN_EXISTING = 3;
        /// <summary>
        /// CreateFile signals failure with this value (-1), not with zero, so returned handles must
        /// be compared against it.
        /// </summary>
        internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        #region "Structures"

        /// <summary>
        /// Before HidD_GetAttributes, Size must hold Marshal.SizeOf of the structure.
        /// </summary>
        internal struct HIDD_ATTRIBUTES
        {
            /// <summary>
            /// Field order and widths follow the native layout. Reordering or widening a field
            /// breaks the call.
            /// </summary>
            internal Int32 Size;
            internal UInt16 VendorID;
            internal UInt16 ProductID;
            internal UInt16 VersionNumber;
        }
        #endregion "Structures"

        #region "Methods"
        /// <summary>
        /// SetLastError keeps the Win32 error code of each call for Marshal.GetLastWin32Error.
        /// Without it the code can be overwritten before it is read.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern void HidD_GetHidGuid(ref System.Guid HidGuid);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Boolean HidD_GetAttributes(IntPtr HidDeviceObject, ref HIDD_ATTRIBUTES Attributes);

        /// <summary>
        /// Auto picks the Unicode or ANSI entry point of CreateFile and marshals lpFileName to
        /// match it.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr CreateFile
           (
           String lpFileName,
           UInt32 dwDesiredAccess,
           Int32 dwShareMode,
           IntPtr lpSecurityAttributes,
           Int32 dwCreationDisposition,
           Int32 dwFlagsAndAttributes,
           IntPtr hTemplateFile
           );

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean WriteFile(IntPtr hFile, byte[] lpBuffer, Int32 nNumberOfBytesToWrite, ref Int32 lpNumberOfBytesWritten, IntPtr lpOverlapped);

        /// <summary>
        /// [Out] marks the array as filled by the call, so the bytes read come back in lpBuffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean ReadFile(IntPtr hFile, [Out] byte[] lpBuffer, Int32 nNumberOfBytesToRead, ref Int32 lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern Boolean CloseHandle(IntPtr hObject);
        #endregion "Methods"
    }
}
