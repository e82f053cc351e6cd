/*
 * Registers per-client file path roots with the FileTalk server from command-line arguments, then
 * shuts down. GameTalk is initialized first because FileTalk is initialized over the GameTalk
 * instance, and teardown runs in reverse order.
 */
using System;
using DRASANEX.GameTalk;
using DRASANEX.FileTalk;

namespace FileTalkInstaller
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("FileTalk Installer started");

            GameTalkManager.Instance.Initialize("FileTalk.Installer", System.Net.Dns.GetHostName(), "PC");
            Console.WriteLine("GameTalk initialized");
            FileTalkManager.Instance.Initialize(GameTalkManager.Instance);
            Console.WriteLine("FileTalk initialized");
            // Only decides whether the closing summary is printed.
            bool fileRootSet = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-ClientRoot")
                {
                    // The client prefix and root must both follow the flag, so a trailing
                    // -ClientRoot with fewer than two values is skipped without a usage message.
                    if ((i + 2) < args.Length)
                    {
                        string clientPrefix = args[i + 1];
                        string rootPath = args[i + 2];
                        GameTalkManager.Instance.StartBuffering(clientPrefix);
                        FileTalkManager.Instance.SetFileRootForClient(clientPrefix, rootPath);
                        Console.WriteLine("Set file path root " + rootPath + " for client " + clientPrefix + " with FileTalkServer");
                        // Skips the two consumed values; for example, with args -ClientRoot A
                        // C:\x, i = 0 registers A, then i becomes 2 and the loop ends.
                        i += 2;
                        fileRootSet = true;
                    }
                }
                else
                {
                    // This prints once per unrecognized token, and parsing continues.
                    Console.WriteLine("Usage: FileTalkInstaller -ClientRoot \"<client name>\" \"<file path root>\"");
                }
            }

            if (fileRootSet)
            {
                Console.WriteLine("All client file path roots have been registered with the FileTalkServer");
                Console.WriteLine("Client file path roots will remain set in FileTalkServer until either:");
                Console.WriteLine("A) The FileTalkServer is reset, OR");
                Console.WriteLine("B) A client invokes FileTalkManager.RemoveFileRootForClient");
                Console.WriteLine("C) A client invokes FileTalkManager.SetFileRootForClient and overrides the existing file path root");
            }

            FileTalkManager.Instance.ReleaseInstance();
            GameTalkManager.Instance.Shutdown();
            // The exit code is 0 even when no root was registered.
            System.Environment.Exit(0);
        }
    }
}
