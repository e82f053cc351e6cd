/*
 * Declares the delegate types through which a file reader hands UI work back to its owner: pausing
 * and resuming panel layout, asking whether connections exist, showing the no-clients state, and
 * passing new bytes or text for the misc, connections and traffic views.
 */
using System;

namespace DRASANEX.GameTalkViewer
{
    class CommonCallbacks
    {
        #region Delegates
        public delegate void SuspendLayoutOfPanelsDelegate();
        public delegate void ResumeLayoutOfPanelsDelegate();
        public delegate bool HaveConnectionsDelegate();
        public delegate void ShowNoClientsConnectedDelegate(bool clearMiscListBox);
        public delegate void ProcessMiscDelegate(byte[] miscBuffer);
        public delegate void ProcessMiscStringDelegate(String text);
        public delegate void ProcessConnectionsDelegate(byte[] connectionsBuffer);
        public delegate void ProcessConnectionsStringDelegate(String text);
        public delegate bool ProcessTrafficDelegate(byte[] trafficBuffer);
        public delegate bool ProcessTrafficStringDelegate(String text);
        #endregion
    }
}
