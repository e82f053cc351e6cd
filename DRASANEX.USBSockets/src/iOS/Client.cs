/*
 * Wraps one libimobiledevice device handle and the one connection made from it at a time.
 * Initialize must succeed before TryConnect, which opens the connection that Send and Receive use,
 * and Close and Dispose release the handles again. Send and Receive each hold their own lock, so
 * one thread can send while another receives, and Close takes both locks. Failures are not thrown:
 * the return value reports them and LastErrorMessage keeps the text.
 */
using System;
using System.Runtime.InteropServices;

namespace DRASANEX.USBSockets.iOS
{
    /// <summary>
    /// One connection to a port of an iOS device, through libimobiledevice and usbmuxd.
    /// </summary>
    public sealed class Client : DRASANEX.USBSockets.IClient
    {
        /// <summary>
        /// Milliseconds each native receive waits. Receive gives up its lock after every wait this
        /// long, so Close can get in between waits.
        /// </summary>
        private const uint kReceiveTimeout = 250;

        private IntPtr mDevice = IntPtr.Zero;
        private IntPtr mConnection = IntPtr.Zero;
        private string mDeviceName = null;
        private string mLastErrorMessage = string.Empty;
        /// <summary>
        /// With two locks, a send and a receive can run at the same time on the one connection.
        /// </summary>
        private readonly object mReceiveLock = new object();
        private readonly object mSendLock = new object();

        public override bool Initialize(string uuid)
        {
            int error = LibIMobileDevice.idevice_new(out mDevice, uuid);
            if (error != LibIMobileDevice.IDEVICE_E_SUCCESS)
            {
                // Reset so that TryConnect reports "no device" and Dispose does not free a handle
                // that was never made.
                mDevice = IntPtr.Zero;
                mLastErrorMessage = "idevice_new failed for " + uuid + ": " + error;
                return false;
            }
            return true;
        }

        public override bool TryConnect(int port)
        {
            if (mDevice == IntPtr.Zero)
            {
                mLastErrorMessage = "no device";
                return false;
            }
            IntPtr connection;
            // The port is cast to 16 bits, so a value outside 0 to 65535 keeps only its low bits;
            // for example, 70000 becomes 4464.
            int error = LibIMobileDevice.idevice_connect(mDevice, (ushort)port, out connection);
            if (error != LibIMobileDevice.IDEVICE_E_SUCCESS)
            {
                mLastErrorMessage = "idevice_connect to port " + port + " failed: " + error;
                return false;
            }
            mConnection = connection;
            return true;
        }

        /// <summary>
        /// Waits for a Send or Receive under way, so the connection is not freed beneath it.
        /// </summary>
        public override void Close()
        {
            // The locks are taken receive first, then send. Send and Receive each take only one of
            // them, so this nesting cannot deadlock against them.
            lock (mReceiveLock)
            {
                lock (mSendLock)
                {
                    if (mConnection != IntPtr.Zero)
                    {
                        LibIMobileDevice.idevice_disconnect(mConnection);
                        // Cleared under both locks, so a later Send returns 0 and a later Receive
                        // returns -1 instead of using the freed connection.
                        mConnection = IntPtr.Zero;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the bytes sent, 0 when the connection is lost.
        /// </summary>
        public override unsafe int Send(byte[] buffer, int offset, int size)
        {
            lock (mSendLock)
            {
                if (mConnection == IntPtr.Zero)
                {
                    return 0;
                }
                int total = 0;
                fixed (byte* data = buffer)
                {
                    // The native send may take fewer bytes than asked. With size 10 and 6 sent,
                    // the next call sends the last 4, starting at data + offset + 6.
                    while (total < size)
                    {
                        uint sent;
                        int error = LibIMobileDevice.idevice_connection_send(mConnection, data + offset + total, (uint)(size - total), out sent);
                        // A call that reports success but sends nothing also ends the loop, which
                        // would otherwise spin forever. Bytes already sent are then not counted in
                        // the result.
                        if (error != LibIMobileDevice.IDEVICE_E_SUCCESS || sent == 0)
                        {
                            mLastErrorMessage = "idevice_connection_send failed: " + error;
                            return 0;
                        }
                        total += (int)sent;
                    }
                }
                return total;
            }
        }

        /// <summary>
        /// Blocks until data arrives; returns -1 when the connection is lost or closed.
        /// </summary>
        public override unsafe int Receive(byte[] buffer, int offset, int size)
        {
            // Each pass holds the lock for only one timed wait, then loops again after a timeout,
            // so Close can take the lock between waits.
            while (true)
            {
                lock (mReceiveLock)
                {
                    if (mConnection == IntPtr.Zero)
                    {
                        return -1;
                    }
                    uint received;
                    int error;
                    fixed (byte* data = buffer)
                    {
                        error = LibIMobileDevice.idevice_connection_receive_timeout(mConnection, data + offset, (uint)size, out received, kReceiveTimeout);
                    }
                    if (error == LibIMobileDevice.IDEVICE_E_SUCCESS && received > 0)
                    {
                        return (int)received;
                    }
                    // Only a timeout loops again. Any other code is taken as a lost connection,
                    // and so is a success that delivers no bytes.
                    if (error != LibIMobileDevice.IDEVICE_E_TIMEOUT)
                    {
                        mLastErrorMessage = "idevice_connection_receive_timeout failed: " + error;
                        return -1;
                    }
                }
            }
        }

        /// <summary>
        /// The name the device reports through lockdownd; empty when it can't be asked.
        /// </summary>
        public override string DeviceName
        {
            get
            {
                // Once read, the name is cached. A failure leaves the field null, so the next get
                // asks the device again.
                if (mDeviceName == null && mDevice != IntPtr.Zero)
                {
                    IntPtr lockdown;
                    int error = LibIMobileDevice.lockdownd_client_new(mDevice, out lockdown, "UsbPlugin");
                    if (error != 0)
                    {
                        mLastErrorMessage = "lockdownd_client_new failed: " + error;
                        return string.Empty;
                    }
                    IntPtr name;
                    error = LibIMobileDevice.lockdownd_get_device_name(lockdown, out name);
                    if (error == 0)
                    {
                        mDeviceName = Marshal.PtrToStringAnsi(name);
                        // The native string is copied into managed memory first and then released
                        // with libc free.
                        LibIMobileDevice.free(name);
                    }
                    else
                    {
                        mLastErrorMessage = "lockdownd_get_device_name failed: " + error;
                    }
                    LibIMobileDevice.lockdownd_client_free(lockdown);
                }
                return mDeviceName ?? string.Empty;
            }
        }

        public override bool Connected
        {
            // Shows only that a connection handle is held. A failed Send or Receive leaves this
            // true until Close.
            get { return mConnection != IntPtr.Zero; }
        }

        public override string LastErrorMessage
        {
            get { return mLastErrorMessage; }
        }

        protected override void Dispose(bool disposing)
        {
            // The connection, made from mDevice, is closed before the device handle is freed.
            Close();
            if (mDevice != IntPtr.Zero)
            {
                LibIMobileDevice.idevice_free(mDevice);
                mDevice = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }
    }
}
