/*
 * Defines a USB device server: events that carry a device's udid when it connects or disconnects,
 * and StopServer to end it.
 */
using System;

namespace DRASANEX.USBSockets
{
    public delegate void DeviceConnectedDelegate(string udid);

    public delegate void DeviceDisconnectedDelegate(string udid);

    public abstract class IServer
    {
        public abstract event DeviceConnectedDelegate DeviceConnected;
        public abstract event DeviceDisconnectedDelegate DeviceDisconnected;
        public abstract void StopServer();
    }
}
