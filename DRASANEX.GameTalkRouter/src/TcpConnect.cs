using System.Net.Sockets;

namespace DRASANEX.GameTalkRouter
{
	////////////////////////////////////////////////////////////////////
	/// <summary>
	/// This class is used solely for accessing the Socket direct from the
	/// TcpClient class and I didn't want to keep straing with the _ variable
	/// naming convention
	/// </summary>
	public class TcpConnect : TcpClient
	{
		public TcpConnect ()
		{
			// Turning lingering off means Close returns at once and discards any unsent data
			// instead of waiting for it to drain.
			this.LingerState = new LingerOption(false, 0);
			// Disables Nagle's algorithm so small debug messages go out at once instead of being
			// held back and combined.
			this.NoDelay = true;
		}
		
		internal Socket ClientSocket
        {
			// Exposes the underlying Socket, which TcpClient keeps protected, to code within this
			// assembly.
			get{return this.Client;}
		}

		////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Connect to the host on the specified remote network port.
		/// </summary>
		/// <param name="host">The DNS name of the remote Host to which you intend to connect.</param>
		/// <param name="port">The port number of the remote host to which you intend to connect (23 for tln).</param>
		public new bool Connect (string host, int port)
		{
			bool Success = false;
			try
			{
                // The call blocks until the connection succeeds or fails.
                base.Connect(host, port);   // Just use the base class
				Success = true;
			}
			catch(System.Exception e)
			{
				// Any failure, such as DNS lookup or a refused connection, is written to the trace
				// and reported only through the false return value.
				System.Diagnostics.Trace.WriteLine("ErrorConnecting: " + e.Message);
			}
			return Success;
		}
	}
}
