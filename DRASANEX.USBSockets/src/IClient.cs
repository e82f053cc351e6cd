/*
 * Abstract base for a client that takes a string id through Initialize, connects by port, and
 * sends or receives byte ranges, exposing device name, connection state and last error. Disposal
 * follows the standard pattern: Dispose() runs Dispose(true), which calls an empty managed cleanup
 * hook.
 */
using System;
using System.Runtime.InteropServices;

namespace DRASANEX.USBSockets
{
    public abstract class IClient : IDisposable
    {
        /// <summary>
        /// The U1 attribute marshals the bool result as a single byte for native interop.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool Initialize(string uuid);
        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool TryConnect(int port);
        public abstract void Close();
        public abstract int Send(byte[] buffer, int offset, int size);
        public abstract int Receive(byte[] buffer, int offset, int size);
        public abstract string DeviceName { get; }
        public abstract bool Connected { [return: MarshalAs(UnmanagedType.U1)] get; }
        public abstract string LastErrorMessage { get; }

        private void DisposeManaged()
        {
        }

        public IClient()
        {
        }

        /// <summary>
        /// Managed cleanup runs only when disposing is true, as it is on the call from Dispose().
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DisposeManaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Called after cleanup so the garbage collector skips finalizing this object.
            GC.SuppressFinalize(this);
        }
    }
}
