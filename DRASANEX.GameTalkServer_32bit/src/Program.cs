/*
 * Starts the server by handing command-line arguments to the shared GameServer entry point, and
 * exposes an installer for this assembly.
 */
using System;
using System.ComponentModel;

namespace DRASANEX.GameTalkServer_32bit
{
    /// <summary>
    /// RunInstaller(true) lets installer tools find and run this class when installing this
    /// assembly.
    /// </summary>
    [RunInstaller(true)]
    public class ThirtyTwoBitServerInstaller
        : GameTalkServer.ServerInstaller
    {
        public ThirtyTwoBitServerInstaller()
        {
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }

    internal static class Program
    {
        static void Main(String[] commandLineArgs)
        {
            GameTalkServer.GameServer.Main(commandLineArgs);
        }
    }
}
