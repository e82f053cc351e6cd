using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DRASANEX.GameTalkMessages;

namespace DRASANEX.GameTalkViewer
{
    /// <summary>
    /// Reads the server's three log pipes (traffic, connections, misc), one thread per pipe, and
    /// hands each batch of complete lines to its callback. The callbacks marshal to the UI thread
    /// themselves. While the server is away each thread keeps trying to connect, and after a
    /// restart it connects again. The threads end once Active is cleared.
    /// </summary>
    class NamedPipesReader
    {
        private const int CONNECT_TIMEOUT_MS = 500;
        private const int READ_POLL_MS = 100;

        private CommonCallbacks.ProcessMiscStringDelegate mProcessMiscDelegate = null;
        private CommonCallbacks.ProcessConnectionsStringDelegate mProcessConnectionsDelegate = null;
        private CommonCallbacks.ProcessTrafficStringDelegate mProcessTrafficDelegate = null;

        private Thread mTrafficThread = null;
        private Thread mConnectionsThread = null;
        private Thread mMiscThread = null;

        private volatile bool mActive = true;

        public bool Active
        {
            get { return mActive; }
            set { mActive = value; }
        }

        public bool ThreadsAlive
        {
            get { return mTrafficThread.IsAlive || mConnectionsThread.IsAlive || mMiscThread.IsAlive; }
        }

        /// <summary>
        /// The callbacks reach the UI through the same context themselves, so the context is not
        /// used to post them again here.
        /// </summary>
        public NamedPipesReader(SynchronizationContext uiSynchronizationContext, CommonCallbacks.ProcessMiscStringDelegate processMiscDelegate, CommonCallbacks.ProcessConnectionsStringDelegate processConnectionsDelegate, CommonCallbacks.ProcessTrafficStringDelegate processTrafficDelegate)
        {
            mProcessMiscDelegate = processMiscDelegate;
            mProcessConnectionsDelegate = processConnectionsDelegate;
            mProcessTrafficDelegate = processTrafficDelegate;

            mTrafficThread = StartReader(NamedPipes.kGameTalkTraffic, ProcessTraffic);
            mConnectionsThread = StartReader(NamedPipes.kGameTalkConnections, text => mProcessConnectionsDelegate(text));
            mMiscThread = StartReader(NamedPipes.kGameTalkMisc, text => mProcessMiscDelegate(text));
        }

        private Thread StartReader(string pipeName, Action<string> process)
        {
            Thread thread = new Thread(() => ReadPipe(pipeName, process));
            thread.Name = "NamedPipesReader." + pipeName;
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        private void ProcessTraffic(string text)
        {
            // As with the file reader, true means a large batch was dropped: collect it now.
            if (mProcessTrafficDelegate(text))
            {
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect();
            }
        }

        /// <summary>
        /// Connects to the pipe, reads until the server closes it, and starts over until Active is
        /// cleared. Text after the last newline of a read waits for the rest of its line.
        /// </summary>
        private void ReadPipe(string pipeName, Action<string> process)
        {
            byte[] buffer = new byte[64 * 1024];
            char[] chars = new char[buffer.Length];

            while (mActive)
            {
                NamedPipeClientStream pipe = null;
                try
                {
                    pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                    try
                    {
                        pipe.Connect(CONNECT_TIMEOUT_MS);
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(CONNECT_TIMEOUT_MS);
                        continue;
                    }

                    Decoder decoder = Encoding.UTF8.GetDecoder();
                    StringBuilder pending = new StringBuilder();
                    while (mActive)
                    {
                        Task<int> read = pipe.ReadAsync(buffer, 0, buffer.Length);
                        while (mActive && !read.Wait(READ_POLL_MS))
                        {
                        }
                        if (!mActive)
                            break;

                        int count = read.Result;
                        if (count == 0)
                            break;      // the server closed the pipe

                        int charCount = decoder.GetChars(buffer, 0, count, chars, 0);
                        pending.Append(chars, 0, charCount);

                        string text = pending.ToString();
                        int lastNewLine = text.LastIndexOf('\n');
                        if (lastNewLine < 0)
                            continue;

                        pending.Remove(0, lastNewLine + 1);
                        process(text.Substring(0, lastNewLine + 1));
                    }
                }
                catch
                {
                    // A broken pipe (the server went away) is read again after a reconnect.
                    Thread.Sleep(READ_POLL_MS);
                }
                finally
                {
                    if (pipe != null)
                    {
                        try
                        {
                            pipe.Close();
                        }
                        catch { }
                    }
                }
            }
        }
    }
}
