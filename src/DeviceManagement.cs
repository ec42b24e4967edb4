namespace GenericHid
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    /// <summary>
    /// contains structures and declarations for the Windows 
    /// Device Management functions
    /// </summary>
    ///
    internal sealed class DeviceManagement
    {
        /// <summary>
        /// Event codes carried in the wParam of a WM_DEVICECHANGE message.
        /// </summary>
        internal const int DBT_DEVICEARRIVAL = 0x8000;  // A device has been inserted and is now available.
        internal const int DBT_DEVICEREMOVECOMPLETE = 0x8004; // A device has been removed.
        /// <summary>
        /// Device type in a broadcast header. DeviceNameMatch reads LParam as a device interface
        /// structure only when the header carries this value.
        /// </summary>
        internal const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        internal const int DBT_DEVTYP_HANDLE = 6; // File system handle.
        internal const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;
        internal const int DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001;
        /// <summary>
        /// With this flag, RegisterDeviceNotification delivers notifications as WM_DEVICECHANGE
        /// messages to the window whose handle is given.
        /// </summary>
        internal const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        internal const int WM_DEVICECHANGE = 0x0219;  // Device-change event.
        /// <summary>
        /// FindDeviceFromGuid combines these so the GUID is taken as a device interface class and
        /// only attached devices are listed.
        /// </summary>
        internal const int DIGCF_PRESENT = 0x00000002;
        internal const int DIGCF_DEVICEINTERFACE = 0x00000010;

        #region "Structures"

        /// <summary>
        /// Before each setupapi call, cbSize must hold Marshal.SizeOf of the structure or the call
        /// rejects it.
        /// </summary>
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            internal Int32 cbSize;
            internal Guid InterfaceClassGuid;
            internal Int32 Flags;
            internal IntPtr Reserved;
        }

        internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            internal Int32 cbSize;
            internal string DevicePath;
        }

        internal struct SP_DEVINFO_DATA
        {
            internal Int32 cbSize;
            internal Guid ClassGuid;
            internal Int32 DevInst;
            internal Int32 Reserved;
        }
        #endregion "Structures"

        #region "Methods"
        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr RegisterDeviceNotification
           (
           IntPtr hRecipient,
           IntPtr NotificationFilter,
           Int32 Flags
           );

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Int32 SetupDiCreateDeviceInfoList(ref System.Guid ClassGuid,
            Int32 hwndParent);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Int32 SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Boolean SetupDiEnumDeviceInterfaces
            (
            IntPtr DeviceInfoSet,
            IntPtr DeviceInfoData,
            ref System.Guid InterfaceClassGuid,
            Int32 MemberIndex,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData
            );

        [DllImport("setupapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs              //1st form using a ClassGUID only.
           (
           ref System.Guid ClassGuid,
            IntPtr Enumerator,
           IntPtr hwndParent,
           Int32 Flags
           );

        [DllImport("setupapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        internal static extern Boolean SetupDiGetDeviceInterfaceDetail //Works
           (
            IntPtr DeviceInfoSet,
           ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
            IntPtr DeviceInterfaceDetailData,
            Int32 DeviceInterfaceDetailDataSize,
           ref Int32 RequiredSize,
            IntPtr DeviceInfoData
           );
       
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern Boolean UnregisterDeviceNotification(IntPtr Handle);

        /// <summary>
        /// Returns true only when m reports a device interface whose path equals mydevicePathName,
        /// ignoring case. Any other device type gives false. m.LParam must point to a broadcast
        /// structure, so call this only for the arrival and removal events.
        /// </summary>
        internal Boolean DeviceNameMatch(Message m, String mydevicePathName)
        {
            // The HID doesn't support WM_DEVICECHANGE notification messages for individual devices.
            // However, by checking for DBT_DEVNODES_CHANGED, which Windows sends when any device is connected
            // or removed, an application can search for any device it's interested in communicating with.

            Int32 stringSize;
            DEV_BROADCAST_DEVICEINTERFACE_1 devBroadcastDeviceInterface = new DEV_BROADCAST_DEVICEINTERFACE_1();
            DEV_BROADCAST_HDR devBroadcastHeader = new DEV_BROADCAST_HDR();

            try
            {
                // Find out if a device change (WM_DEVICECHANGE) message if for this device.

                Marshal.PtrToStructure(m.LParam, devBroadcastHeader);

                // Only the common header has been read so far. The device type decides whether the
                // rest of the block may be read as an interface structure.
                if(devBroadcastHeader.dbch_devicetype == DBT_DEVTYP_DEVICEINTERFACE)
                {
                    // The dbch_devicetype parameter indicates that the event applies to a device interface
                    // So the structure in LParam is actually a DEV_BROADCAST_DEVICEINTERFACE structure which begins
                    // with a DEV_BROADCAST_HDR.

                    // The dbcc_name parameter of devBroadcastDeviceInterface contains the device name.
                    // Compare the name to the path name of the device.

                    stringSize = (devBroadcastHeader.dbch_size - 32) / 2;
                   
                    // The name is stored as a null-terminated string so set the size of the array to 
                    // the size of the string + 1.

                    devBroadcastDeviceInterface.dbcc_name = new char[stringSize + 1];

                    Marshal.PtrToStructure(m.LParam, devBroadcastDeviceInterface);

                    // Only the first stringSize characters form the name, so the terminator is
                    // dropped. For example, a dbch_size of 112 gives (112 - 32) / 2 = 40
                    // characters.
                    String devicePathName = new string(devBroadcastDeviceInterface.dbcc_name, 0, stringSize);

                    if (String.Compare(devicePathName, mydevicePathName, true) == 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return false;
        }

        /// <summary>
        /// Lists every present interface of class myGuid and writes each path into devicePathName
        /// at its enumeration index. The array needs a slot for every interface, otherwise an
        /// IndexOutOfRangeException is thrown. Returns true if at least one path was found and
        /// false if none was.
        /// </summary>
        internal Boolean FindDeviceFromGuid(System.Guid myGuid, ref String[] devicePathName)
        {
            // Uses a GUID to identify a device. Returns the device path name.

            Int32 MemberIndex = 0;
            IntPtr deviceInfoSet = new IntPtr();
            IntPtr deviceInfoDetailData = new IntPtr();
            SP_DEVICE_INTERFACE_DATA deviceInfoData = new SP_DEVICE_INTERFACE_DATA();
            Boolean lastDevice = false;
            Boolean success = false;
            Int32 RequiredSize = 0;

            try
            {
                // Get a handle to a device information set for all devices matching classGuid that are present.

                deviceInfoSet = SetupDiGetClassDevs
                   (ref myGuid,      // Interface class GUID.
                   IntPtr.Zero,      // Enumerator (not used).
                   IntPtr.Zero,      // Window handle (not used).
                      DIGCF_PRESENT |  // Only devices that are present.
                      DIGCF_DEVICEINTERFACE);   // Function class devices.

                success = false;

                // Begin with 0 and increment through the device information set until no more devices are available.

                MemberIndex = 0;
                lastDevice = false;

                // Set once before the loop. The same structure is reused for every enumeration
                // call, so the size stays valid.
                deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);

                do
                {
                    // Get information about the device interface.

                    Boolean result = SetupDiEnumDeviceInterfaces
                       (deviceInfoSet,             // DeviceInfoSet returned by SetupDiGetClassDevs.
                       IntPtr.Zero,               // DeviceInfoData (not used).
                       ref myGuid,              // Interface class GUID.
                       MemberIndex,               // Index into the DeviceInfoSet.
                       ref deviceInfoData);    // Device interface data structure.

                    // Find out if a device information set was retrieved.

                    if (!result)
                    {
                        // A false result ends the loop. This normally means MemberIndex has passed
                        // the last interface, but any other failure ends it too.
                        lastDevice = true;
                    }
                    else
                    {
                        // A device is present.

                        // To get the size of the required device detail buffer, 
                        // call SetupDiGetDeviceInterfaceDetail with the detail buffer set to IntPtr.Zero. 
                        // The requested length is returned in RequiredSize.

                        result = SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref deviceInfoData, IntPtr.Zero, 0, ref RequiredSize, IntPtr.Zero);

                        // The sizing call above is expected to fail because it has no buffer; only
                        // RequiredSize is used. The buffer from the previous interface is released
                        // before a new one, sized for this interface, is allocated.
                        if (deviceInfoDetailData != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(deviceInfoDetailData);
                        }

                        deviceInfoDetailData = Marshal.AllocHGlobal(RequiredSize);
                        // cbSize must equal the fixed part of SP_DEVICE_INTERFACE_DETAIL_DATA as
                        // native code lays it out. That is 8 in a 64-bit process because of
                        // padding, and 4 plus one character in a 32-bit process where the
                        // structure is packed, so 6 with Unicode characters.
                        Marshal.WriteInt32(deviceInfoDetailData, (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);

                        result = SetupDiGetDeviceInterfaceDetail
                           (deviceInfoSet,         // DeviceInfoSet returned by SetupDiGetClassDevs.
                           ref deviceInfoData,  // Device interface data.
                           deviceInfoDetailData,   // Device detail data.
                           RequiredSize,           // Device detail data size.
                           ref RequiredSize,       // Actual device detail data size.
                           IntPtr.Zero);           // Device info data (not used).

                        // Get the device path name.
                        // Add +4 since the cbSize member is 4 bytes.

                        IntPtr pDevicePathName = new IntPtr(deviceInfoDetailData.ToInt64() + 4);

                        devicePathName[MemberIndex] = Marshal.PtrToStringAuto(pDevicePathName);
                        success = true;
                    }
                    MemberIndex = MemberIndex + 1;
                } while (!(lastDevice));

                return success;
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                // Free the memory reserved for deviceInfoDetailData by calling SetupDiGetDeviceInterfaceDetail.
                if (deviceInfoDetailData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(deviceInfoDetailData);
                }

                // SetupDiDestroyDeviceInfoList destroys a device information set and frees all associated memory.
                if (deviceInfoSet != IntPtr.Zero)
                {
                    SetupDiDestroyDeviceInfoList(deviceInfoSet);
                }

            }
        }

        /// <summary>
        /// Fixed-size filter for RegisterDeviceNotification. dbcc_name stands in for the first name
        /// character. Marshal.SizeOf gives 32: 12 bytes of header, 16 of GUID, 2 for dbcc_name and
        /// 2 of padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_DEVICEINTERFACE
        {
            internal Int32 dbcc_size;
            internal Int32 dbcc_devicetype;
            internal Int32 dbcc_reserved;
            internal System.Guid dbcc_classguid;
            internal Int16 dbcc_name;
        }

        /// <summary>
        /// Declared as a class so Marshal.PtrToStructure can fill an existing instance. The GUID is
        /// read as 16 raw bytes and the name as a fixed run of characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        internal class DEV_BROADCAST_DEVICEINTERFACE_1
        {
            // Same as DEV_BROADCAST_DEVICEINTERFACE but passes dbcc_name as 
            // a string instead of an array. 
            // Because of the variable size of this structure,
            // set the size parameter (dbcc_size) to Marshal.SizeOf before 
            // calling RegisterDeviceNotification or SendMessage when using this structure.

            internal Int32 dbcc_size;
            internal Int32 dbcc_devicetype;
            internal Int32 dbcc_reserved;
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 16)]
            internal byte[] dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
            internal char[] dbcc_name;
        }

        /// <summary>
        /// Declared as a class for the same reason. These three fields begin every broadcast
        /// structure, so the header can be read from any WM_DEVICECHANGE LParam that points to one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_HDR
        {
            internal Int32 dbch_size;
            internal Int32 dbch_devicetype;
            internal Int32 dbch_reserved;
        }

        /// <summary>
        /// Registers formHandle for arrival and removal messages about interfaces of classGuid. On
        /// success, keep deviceNotificationHandle and pass it to StopReceivingDeviceNotifications
        /// later. Returns false when Windows gives back a null handle.
        /// </summary>
        internal Boolean RegisterForDeviceNotifications(String devicePathName, IntPtr formHandle, System.Guid classGuid, ref IntPtr deviceNotificationHandle)
        {
            //Requests that Windows send this application messages (WM_DEVICECHANE) when a device is attached or removed.
            // Returns a handle required for unregistering.

            DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new DEV_BROADCAST_DEVICEINTERFACE();
            IntPtr devBroadcastDeviceInterfaceBuffer = new IntPtr();
            Int32 size = 0;

            try
            {
                size = Marshal.SizeOf(devBroadcastDeviceInterface);
                // The size field tells Windows how much of the buffer belongs to the filter. With
                // the device type set to interface, dbcc_classguid selects which devices are
                // reported.
                devBroadcastDeviceInterface.dbcc_size = size;
                devBroadcastDeviceInterface.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
                devBroadcastDeviceInterface.dbcc_reserved = 0;
                devBroadcastDeviceInterface.dbcc_classguid = classGuid;

                // Allocate memory for the buffer that stores the structure.

                devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(size);

                // Copy the DEV_BROADCAST_DEVICEINTERFACE structure to the buffer.
                // Set fDeleteOld True to avoid memory leaks.

                Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

                // Request notifications.

                deviceNotificationHandle = RegisterDeviceNotification(formHandle, devBroadcastDeviceInterfaceBuffer, DEVICE_NOTIFY_WINDOW_HANDLE);

                // Marshal data from an unmanaged block of memory to a managed object.

                Marshal.PtrToStructure(devBroadcastDeviceInterfaceBuffer, devBroadcastDeviceInterface);

                // Find out if the create failed.

                if (deviceNotificationHandle == IntPtr.Zero)
                {
                    return false;
                }
                else
                {
                    return true;
                }


            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                if (devBroadcastDeviceInterfaceBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
                }
            }
        }

        /// <summary>
        /// Takes the handle returned through RegisterForDeviceNotifications.
        /// </summary>
        internal void StopReceivingDeviceNotifications(IntPtr deviceNotificationHandle)
        {
            // Stops receiving notifications when the application closes.
            try
            {
                UnregisterDeviceNotification(deviceNotificationHandle);
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        #endregion "Methods"
    }
}
