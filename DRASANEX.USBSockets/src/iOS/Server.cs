/*
 * Turns libimobiledevice device notifications into .NET connect and disconnect events keyed by
 * device UDID. The constructor stores the instance in a static field and Dispose clears it.
 * StartServer and StopServer subscribe and unsubscribe the native callback, and OnDeviceEvent
 * raises the event matching each notification.
 */
using System;
using System.Runtime.InteropServices;

namespace DRASANEX.USBSockets.iOS
{
	public sealed class Server : DRASANEX.USBSockets.IServer, IDisposable
	{
		/// <summary>
		/// Holds the most recently constructed instance; a later construction replaces it, and
		/// disposing any instance sets it to null.
		/// </summary>
		public static Server spInstance;
		private event DRASANEX.USBSockets.DeviceConnectedDelegate mDeviceConnectedEvent;

		private event DRASANEX.USBSockets.DeviceDisconnectedDelegate mDeviceDisconnectedEvent;

		public Server()
		{
			spInstance = this;
		}

		private void ReleaseInstance()
		{
			spInstance = null;
		}

        unsafe public void OnDeviceEvent(idevice_event_t* @event, void* user_data)
        {
            string szUDID = null;
            // Only usbmuxd connections are handled; other connection types, and event types
            // besides add and remove, raise nothing.
            if (@event->conn_type == idevice_connection_type.CONNECTION_USBMUXD)
            {
                IntPtr uaddr = new IntPtr(@event->udid);
                // Reads the UDID as a null-terminated ANSI string into a managed string before the
                // handlers run.
                szUDID = Marshal.PtrToStringAnsi(uaddr);            
                switch (@event->@event)
                {
                    case idevice_event_type.IDEVICE_DEVICE_ADD:
                        {
                            // Copying the delegate to a local keeps a concurrent unsubscribe
                            // between the null check and the call from causing a null invocation.
                            DRASANEX.USBSockets.DeviceConnectedDelegate connectedHandler = mDeviceConnectedEvent;
                            if (connectedHandler != null)
                            {
                                connectedHandler(szUDID);
                            }
                        }
                        break;

                    case idevice_event_type.IDEVICE_DEVICE_REMOVE:
                        {
                            DRASANEX.USBSockets.DeviceDisconnectedDelegate disconnectedHandler = mDeviceDisconnectedEvent;
                            if (disconnectedHandler != null)
                            {
                                disconnectedHandler(szUDID);
                            }
                        }
                        break;

                }
            }
        }

		/// <summary>
		/// Subscribes to libimobiledevice's device events; each one reaches OnDeviceEvent of
		/// the current instance.
		/// </summary>
		public unsafe void StartServer()
		{
			LibIMobileDevice.idevice_event_subscribe(LibIMobileDevice.sEventCallback, null);
		}

		public sealed override void StopServer()
		{
			LibIMobileDevice.idevice_event_unsubscribe();
		}

		/// <summary>
		/// Disposal clears the static instance but leaves the native subscription in place, so
		/// StopServer must be called separately.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if (disposing)
			{
				ReleaseInstance();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public override event DRASANEX.USBSockets.DeviceConnectedDelegate DeviceConnected
		{
			add
			{
				this.mDeviceConnectedEvent += value;
			}
			remove
			{
				this.mDeviceConnectedEvent -= value;
			}
		}

		public override event DRASANEX.USBSockets.DeviceDisconnectedDelegate DeviceDisconnected
		{
			add
			{
				this.mDeviceDisconnectedEvent += value;
			}
			remove
			{
				this.mDeviceDisconnectedEvent -= value;
			}
		}
	}
}
