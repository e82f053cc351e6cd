/*
 * Bridges USB device attach and detach events from the iOS USB Server into the router's set of
 * listeners. Both router delegates must be registered before Start, because the event handlers
 * call them without a null check. Each attached device gets its own USBListener, keyed by the
 * device uuid, so a detach can find that listener again.
 */
using System;
using DRASANEX.GameTalkRouter;
using DRASANEX.USBSockets;
using System.Net.Sockets;
using System.Diagnostics;
using DRASANEX.USBSockets.iOS;

namespace UsbPlugin
{
    public class UsbServer : IGameTalkService
    {
        private Server mUsbServer;
        private DRASANEX.GameTalkRouter.AddListenerDelegate mAddListenerDelegate;
        private DRASANEX.GameTalkRouter.GetAllListenersDelegate mGetAllListenersDelegate;

        public UsbServer()
        {
            mUsbServer = new Server();
            Trace.WriteLine("initialized the DRASANEX.USBSockets.iOS.Server");
        }

        public void Start()
        {
            // set up the callbacks
            mUsbServer.DeviceConnected += UsbServer_DeviceConnected;
            mUsbServer.DeviceDisconnected += UsbServer_DeviceDisconnected;
            mUsbServer.StartServer();
        }

        public void RegisterAddListenerDelegate(AddListenerDelegate addListenerDelegate)
        {
            mAddListenerDelegate = addListenerDelegate;
        }

        public void RegisterGetAllListenersDelegate(GetAllListenersDelegate getAllListenersDelegate)
        {
            mGetAllListenersDelegate = getAllListenersDelegate;
        }

        void UsbServer_DeviceConnected(String uuid)
        {
            if (mUsbServer != null)
            {
                 // The constructor starts a background thread that tries to connect on port 9876
                 // once a second until it succeeds.
                 USBListener listener = new USBListener(uuid);
                 mAddListenerDelegate(listener);
                 // A device, like a registered console, gets the messages of every channel. Sent
                 // once the server holds the listener, which ignores events of listeners it lacks.
                 ServerEventManager.Send(listener, new ServerEventArgs(ServerEventType.RegisterClientToAllChannels, listener.TargetNameLowerCase));
            }
        }

        void UsbServer_DeviceDisconnected(String uuid)
        {
            Listener[] listeners = mGetAllListenersDelegate();
            foreach(Listener l in listeners)
            {
                USBListener usb = l as USBListener;
                // Only the first listener with a matching uuid is marked. Marking makes it stop
                // processing data from the wire; it does not close the socket here.
                if(usb != null && usb.DeviceId == uuid)
                {
                    usb.IsMarkedForDeletion = true;
                    break;
                }
            }
        }
    }
}
