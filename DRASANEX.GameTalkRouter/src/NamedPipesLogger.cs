/*
 * Streams router log text to viewer processes over three named pipes, one each for message
 * traffic, connection events and miscellaneous comments. ServerEventReceiver is registered with
 * ServerEventManager in the constructor. It turns each logging event into a line and appends it to
 * the StringBuilder for that category. Each pipe has two background threads: one waits for a
 * viewer to connect and creates the pipe's StreamWriter, and the other wakes every 50 ms and
 * writes the buffered text when a viewer is connected. The shared mActive flag keeps all six
 * threads looping; Dispose clears it, wakes the waiting threads and closes the writers and pipes.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Threading;
using DRASANEX.GameTalkMessages;

namespace DRASANEX.GameTalkRouter
{
    internal class NamedPipesLogger : ILogger
    {
        /// <summary>
        /// Creates the three pipe servers before starting the threads that lock and use them, and
        /// subscribes to logging events last, after all six threads have been started.
        /// </summary>
        internal NamedPipesLogger()
        {
            try
            {
                // Each server uses the library default of one instance per name, so each pipe
                // serves one viewer at a time; if creation throws, the empty catch below swallows
                // it and the remaining servers stay null.
                mTrafficPipeServer = new NamedPipeServerStream(NamedPipes.kGameTalkTraffic, System.IO.Pipes.PipeDirection.InOut);
                mConnectionPipeServer = new NamedPipeServerStream(NamedPipes.kGameTalkConnections, System.IO.Pipes.PipeDirection.InOut);
                mMiscPipeServer = new NamedPipeServerStream(NamedPipes.kGameTalkMisc, System.IO.Pipes.PipeDirection.InOut);
            }
            catch
            {
            }
            
            try
            {
                // Each pipe gets two threads: a connection thread that accepts a viewer and builds
                // the StreamWriter, and a writer thread that drains the matching buffer into that
                // writer.
                mTrafficWriterConnectionThread = new Thread(new ThreadStart(this.TrafficWriterConnectionThread));
                mTrafficWriterThread = new Thread(new ThreadStart(this.WriteTrafficLog));
                mConnectionsWriterConnectionThread = new Thread(new ThreadStart(this.ConnectionWriterConnectionThread));
                mConnectionsWriterThread = new Thread(new ThreadStart(this.WriteConnectionsLog));
                mMiscWriterConnectionsThread = new Thread(new ThreadStart(this.MiscWriterConnectionThread));
                mMiscWriterThread = new Thread(new ThreadStart(this.WriteMiscLog));

                // A thread parked in WaitForConnection is not woken by closing its pipe, so none of
                // these may keep the process alive.
                foreach (Thread thread in new Thread[] { mTrafficWriterConnectionThread, mTrafficWriterThread, mConnectionsWriterConnectionThread, mConnectionsWriterThread, mMiscWriterConnectionsThread, mMiscWriterThread })
                    thread.IsBackground = true;

                mTrafficWriterConnectionThread.Start();
                mTrafficWriterThread.Start();
                mConnectionsWriterConnectionThread.Start();
                mConnectionsWriterThread.Start();
                mMiscWriterConnectionsThread.Start();
                mMiscWriterThread.Start();
            }
            catch (Exception ex)
            {
                string exString = ex.Message + Environment.NewLine + ex.StackTrace;
            }

            // The handler is kept in a field so that Dispose can unregister the same delegate
            // instance.
            mLoggerEventHandler = new LoggingEventHandler(this.ServerEventReceiver);
            ServerEventManager.LoggerRegister(mLoggerEventHandler);
        }

        /// <summary>
        /// Both constructors that take a path chain down to the parameterless constructor, which
        /// does all the setup.
        /// </summary>
        internal NamedPipesLogger(string loggingPath)
            : this()
        {
        }

        internal NamedPipesLogger(string loggingPath
            , string miscLogFilename
            , string trafficLogFilename
            , string connectionsLogFilename
            )
            : this(loggingPath)
        {
        }

        /// <summary>
        /// The finalizer runs the same shutdown as an explicit Dispose, and Dispose suppresses
        /// finalization, so an explicitly disposed logger is not torn down a second time.
        /// </summary>
        ~NamedPipesLogger()
        {
            Dispose();
        }

        /// <summary>
        /// The order matters: unregistering first stops new text arriving, clearing mActive makes
        /// every thread loop exit at its next check, and only after that are the writers and pipes
        /// closed.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            ServerEventManager.LoggerUnregister(mLoggerEventHandler);
            mActive = false;

            // A connection thread parked in WaitForConnection returns only when a client connects.
            foreach (string pipeName in new string[] { NamedPipes.kGameTalkTraffic, NamedPipes.kGameTalkConnections, NamedPipes.kGameTalkMisc })
            {
                try
                {
                    // Connecting a throwaway client with a 100 ms timeout completes any pending
                    // WaitForConnection, so that thread can see mActive is false and return; if no
                    // server is waiting, Connect times out and the exception is ignored.
                    using (NamedPipeClientStream wakeUp = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                        wakeUp.Connect(100);
                }
                catch { }
            }

            // Each writer is closed before its pipe server, and every close has its own try, so
            // one failure does not stop the others from being released.
            try
            {
                if (mTrafficStreamWriter != null)
                    mTrafficStreamWriter.Close();
            }
            catch { }

            try
            {
                if (mTrafficPipeServer != null)
                    mTrafficPipeServer.Close();
            }
            catch { }

            try
            {
                if (mConnectionStreamWriter != null)
                    mConnectionStreamWriter.Close();
            }
            catch { }

            try
            {
                if (mConnectionPipeServer != null)
                    mConnectionPipeServer.Close();
            }
            catch {  }

            try
            {
                if (mMiscStreamWriter != null)
                    mMiscStreamWriter.Close();
            }
            catch { }

            try
            {
                if (mMiscPipeServer != null)
                    mMiscPipeServer.Close();
            }
            catch { }

            try
            {
                // The joins are bounded: one second for the traffic connection thread and 10 ms
                // for each of the other five, so Dispose returns within about 1000 + 5 × 10 = 1050
                // ms even if a thread is stuck.
                mTrafficWriterConnectionThread.Join(1000);
                mConnectionsWriterConnectionThread.Join(10);
                mMiscWriterConnectionsThread.Join(10);

                mTrafficWriterThread.Join(10);
                mConnectionsWriterThread.Join(10);
                mMiscWriterThread.Join(10);
            }
            catch { }

        }

        /// <summary>
        /// Keeps a viewer attached to the traffic pipe. While no client is connected, it blocks in
        /// WaitForConnection and then wraps the pipe in the StreamWriter that WriteTrafficLog uses.
        /// Once connected it rechecks every second, and the wait starts again as soon as
        /// IsConnected reads false.
        /// </summary>
        private void TrafficWriterConnectionThread()
        {
            while (mActive)
            {
                try
                {
                    bool isConnected = true;
                    lock(mTrafficPipeServer)
                    {
                        isConnected = mTrafficPipeServer.IsConnected;
                    }
                    while (!isConnected && mActive)
                    {
                        try
                        {
                            // The lock is held across the blocking WaitForConnection and the
                            // writer creation. WriteTrafficLog therefore blocks on the same lock
                            // until a viewer connects, and it never sees IsConnected true without
                            // a writer.
                            lock(mTrafficPipeServer)
                            {
                                mTrafficPipeServer.WaitForConnection();
                                mTrafficStreamWriter = new StreamWriter(mTrafficPipeServer);
                                // AutoFlush pushes each Write straight into the pipe, so the
                                // viewer gets text without waiting for the StreamWriter buffer to
                                // fill.
                                mTrafficStreamWriter.AutoFlush = true;
                            }
                        }
                        catch (Exception)
                        {
                            // Any failure while waiting tears this server down and puts a fresh
                            // one with the same name in its place; the next pass of the inner loop
                            // waits on the new server.
                            try
                            {
                                mTrafficPipeServer.Disconnect();
                                mTrafficPipeServer.Close();
                            }
                            catch
                            {
                            }
                            mTrafficPipeServer = new NamedPipeServerStream(NamedPipes.kGameTalkTraffic, System.IO.Pipes.PipeDirection.InOut);
                            // Dispose clears mActive before it closes the servers, so a replacement
                            // made after that is closed here.
                            if (!mActive)
                                mTrafficPipeServer.Close();
                        }
                        // The 100 ms pause keeps a wait that fails repeatedly from spinning the
                        // CPU.
                        Thread.Sleep(100);
                        lock (mTrafficPipeServer)
                        {
                            isConnected = mTrafficPipeServer.IsConnected;
                        }
                    }
                    lock (mTrafficPipeServer)
                    {
                        isConnected = mTrafficPipeServer.IsConnected;
                    }
                    // A connected pipe is rechecked once a second and an unconnected one every 100
                    // ms.
                    if (isConnected)
                        Thread.Sleep(1000);
                    else
                        Thread.Sleep(100);
                }
                catch
                {
                    // Any other failure is absorbed, and the loop retries after 100 ms for as long
                    // as mActive holds.
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Same accept loop as TrafficWriterConnectionThread, applied to the connections pipe and
        /// to mConnectionStreamWriter, which WriteConnectionsLog uses.
        /// </summary>
        private void ConnectionWriterConnectionThread()
        {
            while (mActive)
            {
                try
                {
                    bool isConnected = true;
                    lock(mConnectionPipeServer)
                    {
                        isConnected = mConnectionPipeServer.IsConnected;
                    }
                    while (!isConnected && mActive)
                    {
                        try
                        {
                            lock(mConnectionPipeServer)
                            {
                                mConnectionPipeServer.WaitForConnection();
                                mConnectionStreamWriter = new StreamWriter(mConnectionPipeServer);
                                mConnectionStreamWriter.AutoFlush = true;
                            }
                        }
                        catch (Exception)
                        {
                            try
                            {
                                mConnectionPipeServer.Disconnect();
                                mConnectionPipeServer.Close();
                            }
                            catch
                            {
                            }
                            mConnectionPipeServer = new NamedPipeServerStream(NamedPipes.kGameTalkConnections, System.IO.Pipes.PipeDirection.InOut);
                            // Dispose clears mActive before it closes the servers, so a replacement
                            // made after that is closed here.
                            if (!mActive)
                                mConnectionPipeServer.Close();
                        }
                        Thread.Sleep(100);
                        lock (mConnectionPipeServer)
                        {
                            isConnected = mConnectionPipeServer.IsConnected;
                        }
                    }
                    lock (mConnectionPipeServer)
                    {
                        isConnected = mConnectionPipeServer.IsConnected;
                    }
                    if (isConnected)
                        Thread.Sleep(1000);
                    else
                        Thread.Sleep(100);
                }
                catch
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Same accept loop as TrafficWriterConnectionThread, applied to the misc pipe and to
        /// mMiscStreamWriter, which WriteMiscLog uses.
        /// </summary>
        private void MiscWriterConnectionThread()
        {
            while (mActive)
            {
                try
                {
                    bool isConnected = true;
                    lock(mMiscPipeServer)
                    {
                        isConnected = mMiscPipeServer.IsConnected;
                    }
                    while (!isConnected && mActive)
                    {
                        try
                        {
                            lock(mMiscPipeServer)
                            {
                                mMiscPipeServer.WaitForConnection();
                                mMiscStreamWriter = new StreamWriter(mMiscPipeServer);
                                mMiscStreamWriter.AutoFlush = true;
                            }
                        }
                        catch (Exception)
                        {
                            try
                            {
                                mMiscPipeServer.Disconnect();
                                mMiscPipeServer.Close();
                            }
                            catch
                            {
                            }
                            mMiscPipeServer = new NamedPipeServerStream(NamedPipes.kGameTalkMisc, System.IO.Pipes.PipeDirection.InOut);
                            // Dispose clears mActive before it closes the servers, so a replacement
                            // made after that is closed here.
                            if (!mActive)
                                mMiscPipeServer.Close();
                        }
                        Thread.Sleep(100);
                        lock (mMiscPipeServer)
                        {
                            isConnected = mMiscPipeServer.IsConnected;
                        }
                    }
                    lock (mMiscPipeServer)
                    {
                        isConnected = mMiscPipeServer.IsConnected;
                    }
                    if (isConnected)
                        Thread.Sleep(1000);
                    else
                        Thread.Sleep(100);
                }
                catch
                {
                    Thread.Sleep(100);
                }
            }
        }

        private void StartListener()
        {
        }

        private bool CloseWriter(ref StreamWriter streamWriter, string fileName, bool deleteFile)
        {
            return false;
        }

        private void StopListener()
        {

        }

        /// <summary>
        /// Runs on whichever thread raises the logging event. It only formats the text and appends
        /// it to a buffer under that buffer's lock; the pipe writes happen later on the writer
        /// threads.
        /// </summary>
        public void ServerEventReceiver(Object sender, LoggingEventArgs e)
        {
            // ClearLog is handled before the switch and ends the call, so it never produces a
            // line.
            if (LoggingEventType.ClearLog == e.Type)
            {
                StopListener();
                return;
            }

            StartListener();

            switch (e.Type)
            {
                case LoggingEventType.LogConnection:
                    {
                        // Param is converted with ToString and trimmed, so a Param of "  abc "
                        // becomes the line "Connection: abc"; a null Param makes ToString throw
                        // out of this handler.
                        string text = "Connection: " + e.Param.ToString().Trim();
                        ConnectionWrite(text);
                    }
                    break;
                case LoggingEventType.LogConnectionName:
                    {
                        string text = "TargetName: " + e.Param.ToString().Trim();
                        ConnectionWrite(text);
                    }
                    break;
                case LoggingEventType.LogDisconnection:
                    {
                        string text = "Disconnection: " + e.Param.ToString().Trim();
                        ConnectionWrite(text);
                    }
                    break;
                case LoggingEventType.LogMessageReceived:
                    {
                        // At NO_MESSAGE_LOGGING level, received and sent traffic is dropped. Hidden messages
                        // are still recorded.
                        if (LoggingLevel.NO_MESSAGE_LOGGING == ConfigReader.Instance.LogLevel)
                            return;
                        // Received and sent lines go to the traffic buffer, which WriteTrafficLog
                        // drains every 50 ms.
                        string text = "MessageReceived: " + e.Param.ToString().Trim();
                        TrafficWrite(text);
                    }
                    break;
                case LoggingEventType.LogMessageSent:
                    {
                        // Same log-level gate as for received messages.
                        if (LoggingLevel.NO_MESSAGE_LOGGING == ConfigReader.Instance.LogLevel)
                            return;
                        string text = "MessageSent: " + e.Param.ToString().Trim();
                        TrafficWrite(text);
                    }
                    break;
                case LoggingEventType.LogComment:
                    {
                        // The comment time comes from DateTime.Now.ToString() in the current
                        // culture's default format; if formatting fails, the time stays empty and
                        // the line reads "Comment: At  text", with two spaces.
                        string time = "";
                        try
                        {
                            time = DateTime.Now.ToString();
                        }
                        catch { }
                        WriteMisc(String.Format("Comment: At {0} {1}", time, e.Param.ToString().Trim()));
                    }
                    break;
                case LoggingEventType.LogHiddenMessage:
                    {
                        // Hidden messages skip the log-level check and go into the traffic stream
                        // with the "DoNotDisplay:" prefix.
                        TrafficWrite("DoNotDisplay: " + e.Param.ToString().Trim());
                    }
                    break;
                case LoggingEventType.LogStartProcess:
                    {
                        WriteMisc("StartProcess: " + e.Param.ToString().Trim());
                    }
                    break;
                // Configuration events are accepted but write nothing; any type not listed returns
                // without output.
                case LoggingEventType.LogConfiguration:
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Appends one line to the misc buffer. If the buffer already holds more than
        /// mMaxSizeOfBufferedLogs characters (for instance, because no viewer has drained it), its
        /// whole content is dropped first. This keeps the buffer bounded at about one million
        /// characters plus one line.
        /// </summary>
        private void WriteMisc(string text)
        {
            try
            {
                lock (mMiscLog)
                {
                    if (mMiscLog.Length > mMaxSizeOfBufferedLogs)
                        mMiscLog.Clear();
                    mMiscLog.AppendLine(text);
                }
            }
            catch (Exception ex)
            {
                string exString = ex.Message + Environment.NewLine + ex.StackTrace;
            }
        }

        /// <summary>
        /// Every 50 ms, copies the whole misc buffer and writes it to the pipe if a viewer is
        /// connected. The written text is removed only after a successful write, so text waits while
        /// no viewer is connected.
        /// </summary>
        private void WriteMiscLog()
        {
            while (mActive)
            {
                try
                {
                    string text = null;
                    // The buffer is copied under its own lock, and that lock is released before
                    // the pipe write, so WriteMisc is not held up by a slow viewer.
                    lock (mMiscLog)
                    {
                        if (mMiscLog.Length > 0)
                            text = mMiscLog.ToString();
                    }

                    bool wroteToMiscLog = false;
                    if (null != text)
                    {
                        lock (mMiscPipeServer)
                        {
                            if (! (mMiscPipeServer.CanWrite && mMiscPipeServer.IsConnected) )
                                continue;
                            // The writer is always set here, because the connection thread creates
                            // it under this same lock before any pass can see IsConnected as true.
                            mMiscStreamWriter.Write(text);
                            wroteToMiscLog = true;
                        }
                    }
                    if (wroteToMiscLog)
                    {
                        lock (mMiscLog)
                        {
                            // Only the written part is removed, so lines appended since the copy
                            // wait for the next pass.
                            mMiscLog.Remove(0, text.Length);
                        }
                    }
                }
                catch (Exception ex)
                {
                    string exString = ex.Message + Environment.NewLine + ex.StackTrace;
                }

                // This pause sets the flush interval of this writer thread.
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Same bounded append as WriteMisc, applied to the connections buffer.
        /// </summary>
        private void ConnectionWrite(string text)
        {
            try
            {
                lock (mConnectionsLog)
                {
                    if (mConnectionsLog.Length > mMaxSizeOfBufferedLogs)
                        mConnectionsLog.Clear();
                    mConnectionsLog.AppendLine(text);
                }
            }
            catch (Exception ex)
            {
                string exString = ex.Message + Environment.NewLine + ex.StackTrace;
            }
        }

        /// <summary>
        /// Unlike WriteMiscLog, this checks for a connected viewer before copying, waiting 50 ms
        /// per pass until one connects. Text accumulates in mConnectionsLog in the meantime and is
        /// removed only after a successful write.
        /// </summary>
        private void WriteConnectionsLog()
        {
            while (mActive)
            {
                try
                {
                    lock(mConnectionPipeServer)
                    {
                        if (!(mConnectionPipeServer.CanWrite && mConnectionPipeServer.IsConnected))
                        {
                            Thread.Sleep(50);
                            continue;
                        }
                    }

                    string text = null;
                    lock (mConnectionsLog)
                    {
                        if (mConnectionsLog.Length > 0)
                            text = mConnectionsLog.ToString();
                    }

                    bool wroteToConnectionsLog = false;
                    if (null != text)
                    {
                        lock (mConnectionPipeServer)
                        {
                            if (! (mConnectionPipeServer.CanWrite && mConnectionPipeServer.IsConnected) )
                                continue;
                            mConnectionStreamWriter.Write(text);
                            wroteToConnectionsLog = true;
                        }
                    }
                    if (wroteToConnectionsLog)
                    {
                        lock (mConnectionsLog)
                        {
                            // Example: if 40 characters were copied and written while 15 more were
                            // appended, Remove(0, 40) leaves only the 15 new characters for the
                            // next pass.
                            mConnectionsLog.Remove(0, text.Length);
                        }
                    }
                }
                catch (Exception ex)
                {
                    string exString = ex.Message + Environment.NewLine + ex.StackTrace;
                }

                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Traffic lines are appended without a size cap; instead, WriteTrafficLog empties the
        /// whole buffer on every pass.
        /// </summary>
        private void TrafficWrite(string text)
        {
            try
            {
                lock (mTrafficLog)
                {
                    mTrafficLog.AppendLine(text);
                }
            }
            catch (Exception ex)
            {
                string exString = ex.Message + Environment.NewLine + ex.StackTrace;
            }
        }

        /// <summary>
        /// Drains the traffic buffer into the traffic pipe every 50 ms.
        /// </summary>
        private void WriteTrafficLog()
        {
            while (mActive)
            {
                try
                {
                    string text = null;
                    lock (mTrafficLog)
                    {
                        if (mTrafficLog.Length > 0)
                        {
                            text = mTrafficLog.ToString();
                            // The buffer is emptied as soon as it is copied, before the connection
                            // check, so traffic collected while no viewer is connected is
                            // discarded rather than kept for later.
                            mTrafficLog.Clear();
                        }
                    }

                    bool wroteToTrafficLog = false;
                    if (null != text)
                    {
                        lock (mTrafficPipeServer)
                        {
                            if (! (mTrafficPipeServer.CanWrite && mTrafficPipeServer.IsConnected) )
                                continue;
                            mTrafficStreamWriter.Write(text);
                            wroteToTrafficLog = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    string exString = ex.Message + Environment.NewLine + ex.StackTrace;
                }

                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The cap in characters, 1024 × 1024 = 1,048,576, above which WriteMisc and
        /// ConnectionWrite drop the whole buffer before appending; the traffic buffer has no cap.
        /// </summary>
        const Int32 mMaxSizeOfBufferedLogs = 1024 * 1024;
        /// <summary>
        /// The same delegate instance is passed to LoggerRegister and LoggerUnregister.
        /// </summary>
        private LoggingEventHandler mLoggerEventHandler = null;

        private NamedPipeServerStream mTrafficPipeServer = null;
        private StreamWriter mTrafficStreamWriter = null;
        private Thread mTrafficWriterConnectionThread = null;
        private Thread mTrafficWriterThread = null;

        private NamedPipeServerStream mConnectionPipeServer = null;
        private StreamWriter mConnectionStreamWriter = null;
        private Thread mConnectionsWriterConnectionThread = null;
        private Thread mConnectionsWriterThread = null;

        private NamedPipeServerStream mMiscPipeServer = null;
        private StreamWriter mMiscStreamWriter = null;
        private Thread mMiscWriterConnectionsThread = null;
        private Thread mMiscWriterThread = null;

        /// <summary>
        /// Declared volatile so that the false written by Dispose is seen by all six looping
        /// threads without locking.
        /// </summary>
        private volatile bool mActive = true;

        /// <summary>
        /// Each buffer is also the lock object for its own contents, shared by the event handler
        /// that appends and the writer thread that drains.
        /// </summary>
        private StringBuilder mMiscLog = new StringBuilder();
        private StringBuilder mConnectionsLog = new StringBuilder();
        private StringBuilder mTrafficLog = new StringBuilder();
    }
}
