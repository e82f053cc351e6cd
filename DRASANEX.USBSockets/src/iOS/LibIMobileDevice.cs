/*
 * Declares the libimobiledevice calls and types used here, plus one static callback that forwards
 * device events to the current Server. Return codes are plain ints, compared with the constants
 * below. Handles are opaque IntPtr values that are released with the matching free or disconnect
 * call.
 */
using System;
using System.Runtime.InteropServices;

namespace DRASANEX.USBSockets.iOS
{
    public enum idevice_event_type
    {
        /// <summary>
        /// Numbered from 1 to match the native enum; the next members follow as 2 and 3.
        /// </summary>
        IDEVICE_DEVICE_ADD = 1,
        IDEVICE_DEVICE_REMOVE,
        IDEVICE_DEVICE_PAIRED
    }

    public enum idevice_connection_type
    {
        CONNECTION_USBMUXD = 1,
        CONNECTION_NETWORK
    }

    /// <summary>
    /// The event libimobiledevice hands its callback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct idevice_event_t
    {
        /// <summary>
        /// The @ lets the C# keyword "event" serve as the field name.
        /// </summary>
        public idevice_event_type @event;
        /// <summary>
        /// A native char pointer; a handler must convert it into a string itself.
        /// </summary>
        public sbyte* udid;
        public idevice_connection_type conn_type;
    }

    /// <summary>
    /// The native calls into libimobiledevice (Debian's libimobiledevice6).
    /// </summary>
    public static unsafe class LibIMobileDevice
    {
        /// <summary>
        /// The library is loaded by file name on the first call into it, so a missing library shows
        /// up then as a DllNotFoundException.
        /// </summary>
        private const string kLibrary = "libimobiledevice-1.0.so.6";

        public const int IDEVICE_E_SUCCESS = 0;
        /// <summary>
        /// Client.Receive waits again on this code.
        /// </summary>
        public const int IDEVICE_E_TIMEOUT = -7;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void idevice_event_cb_t(idevice_event_t* @event, void* user_data);

        // The one native callback forwards each event to the current Server; being static, the
        // delegate is never collected while libimobiledevice holds its pointer.
        public static readonly idevice_event_cb_t sEventCallback = DeviceEvent;

        /// <summary>
        /// spInstance is read once into a local, so if it is cleared between the null check and the
        /// call, the call still goes through the copy.
        /// </summary>
        private static void DeviceEvent(idevice_event_t* @event, void* user_data)
        {
            Server server = Server.spInstance;
            if (server != null)
            {
                server.OnDeviceEvent(@event, user_data);
            }
        }

        [DllImport(kLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int idevice_event_subscribe(idevice_event_cb_t callback, void* user_data);

        [DllImport(kLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int idevice_event_unsubscribe();

        [DllImport(kLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int idevice_new(out IntPtr device, string udid);

        [DllImport(kLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int idevice_free(IntPtr device);

        [DllImport(kLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int idevice_connect(IntPtr device, ushort port, out IntPtr connection);

        [DllImport(kLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int idevice_disconnect(IntPtr connection);

        [DllImport(kLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int idevice_connection_send(IntPtr connection, byte* data, uint len, out uint sent_bytes);

        [DllImport(kLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int idevice_connection_receive_timeout(IntPtr connection, byte* data, uint len, out uint recv_bytes, uint timeout);

        [DllImport(kLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lockdownd_client_new(IntPtr device, out IntPtr client, string label);

        [DllImport(kLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lockdownd_get_device_name(IntPtr client, out IntPtr device_name);

        [DllImport(kLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int lockdownd_client_free(IntPtr client);

        /// <summary>
        /// Releases strings that the library allocates, such as the device name, because they are
        /// not managed memory.
        /// </summary>
        [DllImport("libc", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
        public static extern void free(IntPtr ptr);
    }
}
