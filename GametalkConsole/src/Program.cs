/*
 * Reads four "-id:value" command-line arguments for channel, target, key and string data, and
 * prints usage and exits if any is missing. Otherwise it initializes the GameTalk manager, builds
 * one message on the channel with a single string-formatted key, sends it to the target, then
 * shuts the manager down.
 */
using System;

namespace GametalkConsole
{
    class Program
    {

        /// <summary>
        /// Only the first argument starting with "-id:" counts, and the rest of it is returned, so
        /// "-c:Fifa" gives "Fifa". With no match, result is "" and false is returned.
        /// </summary>
        static bool GetArgument(string id, string[] args, out string result)
        {
            int counter = 0;

            while (counter < args.Length)
            {
                string lkup = "-" + id + ":";
                if (args[counter].StartsWith(lkup))
                {
                    result = args[counter].Substring(lkup.Length);
                    return true;
                }

                counter++;
            }

            result = "";
            return false;
        }

        static void Main(string[] args)
        {
            bool success = true;

            string gamechannel;

            // The non-short-circuit &= runs every lookup, so each out variable is assigned even
            // after an earlier one fails.
            success &= GetArgument("c", args, out gamechannel);

            string target;

            success &= GetArgument("t", args, out target);

            string key;

            success &= GetArgument("k", args, out key);

            string data;

            success &= GetArgument("s", args, out data);

            if (!success)
            {
                Console.Write("Simple gametalk application to send string based key/data pairs to gametalk enabled applications.\n");
                Console.Write("\n");
                Console.Write("Parameters:\n");
                Console.Write("     -c : Gametalk Channel to broadcast on\n");
                Console.Write("     -t : Target of Message\n");
                Console.Write("     -k : Message key/identifier\n");
                Console.Write("     -s : Message data as string\n");
                Console.Write(" Example: GametalkConsole.exe -c:Fifa -t:Game.PC -k:ConsoleCommand -s:reload\n");
                return;
            }

            // The manager is initialized before the message is sent and shut down afterwards.
            DRASANEX.GameTalk.GameTalkManager.Instance.Initialize("GametalkConsole");

            DRASANEX.GameTalkMessages.GameTalkMessage msg = new DRASANEX.GameTalkMessages.GameTalkMessage(gamechannel);

            msg.AddKeyContent(key, data, DRASANEX.GameTalkMessages.GameTalkMessage.Format.String);


            DRASANEX.GameTalk.GameTalkManager.Instance.Send(target, msg);


            DRASANEX.GameTalk.GameTalkManager.Instance.Shutdown();
        }
    }
}
