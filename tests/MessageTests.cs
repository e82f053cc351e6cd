/*
 * Checks GameTalkMessage and its helpers without a network. A message is serialized with GetBuffer
 * and parsed back, a hand-written buffer exercises the big-endian flag, and an unparsed message
 * shows that routing keeps its bytes while honouring a replaced sender chunk. PlatformBinaryWriter
 * and PlatformBinaryReader are checked against each other in both byte orders. Registered targets
 * and the GameTalkConfig program are checked through the registry settings they share with the
 * server.
 */
using System;
using System.IO;
using System.Reflection;
using DRASANEX.FileTalk;
using DRASANEX.GameTalkMessages;
using Xunit;

// Tests share the registry, ports and pipes of one machine: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GameTalk.Tests
{
    public class MessageTests
    {
        [Fact]
        public void MessageWithStringBinaryAndTypedKeysSurvivesItsBuffer()
        {
            // Add picks the stored format from the value's type, and GetContent returns that same
            // type. That is why the expected values below are cast to short, sbyte, ulong or
            // float: a boxed int would not equal them.
            GameTalkMessage inner = new GameTalkMessage("Inner");
            inner.AddKeyContent("k", "v");
            GameTalkMessage msg = new GameTalkMessage("Fifa");
            msg.AddKeyContent("ConsoleCommand", "reload", GameTalkMessage.Format.String);
            msg.Add("Blob", new byte[] { 1, 2, 3 });
            msg.Add("Int", -42);
            msg.Add("Ints", new[] { 1, 2, 3 });
            msg.Add("Short", (short)-7);
            msg.Add("SByte", (sbyte)-5);
            msg.Add("ULong", 1UL << 40);
            msg.Add("Float", 1.5f);
            msg.Add("Doubles", new[] { 0.25, -2.0 });
            msg.Add("Inner", inner);

            GameTalkMessage back = new GameTalkMessage(msg.GetBuffer());

            Assert.Equal("Fifa", back.ChannelId);
            // One key per AddKeyContent or Add call on msg, ten in all; inner's key belongs to the
            // nested message.
            Assert.Equal(10, back.NumberOfKeys);
            Assert.Equal("reload", back.GetContentAsString(0));
            Assert.Equal(new byte[] { 1, 2, 3 }, back.GetContent("Blob"));
            Assert.Equal(-42, back.GetInt32(back.GetIndexOfKey("Int")));
            Assert.Equal(new[] { 1, 2, 3 }, back.GetContent("Ints"));
            Assert.Equal((short)-7, back.GetContent("Short"));
            Assert.Equal((sbyte)-5, back.GetContent("SByte"));
            Assert.Equal(1UL << 40, back.GetContent("ULong"));
            Assert.Equal(1.5f, back.GetContent("Float"));
            Assert.Equal(new[] { 0.25, -2.0 }, back.GetContent("Doubles"));
            Assert.Equal("v", ((GameTalkMessage)back.GetContent("Inner")).GetContentAsString(0));

            GameTalkMessage score = new GameTalkMessage("Fifa");
            score.Add("Score", 42);
            // ToString shows the channel followed by each key and its content in brackets.
            Assert.Equal("Fifa [(Score) (42)]", string.Format("{0}", score));
        }

        [Fact]
        public void BigEndianFlagIsHonouredWhenReading()
        {
            // channel "c", one key "n": Binary, big-endian, Int32 of size 4, content 0x01020304
            MemoryStream ms = new MemoryStream();
            // BinaryWriter writes little-endian, so every length here is little-endian and only
            // the content's byte order is left to the flag.
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(1); w.Write((byte)'c');
            w.Write(1u);
            w.Write(1); w.Write((byte)'n');
            // Descriptor word layout: the low byte holds kind 1 plus the 0x80 bit, bits 8 to 15
            // hold the format, and bits 16 and up hold the size.
            w.Write(0x1u | 0x80u | ((uint)GameTalkMessage.Format.Int32 << 8) | (4u << 16));
            w.Write(4); w.Write(new byte[] { 1, 2, 3, 4 });

            GameTalkMessage msg = new GameTalkMessage(ms.ToArray());

            // Read big-endian, the bytes give 0x01020304; read the other way they would give
            // 0x04030201.
            Assert.Equal(0x01020304, msg.GetContent("n"));
        }

        [Fact]
        public void UnparsedMessageKeepsItsBytesAndTheServerReplacesTheSender()
        {
            GameTalkMessage msg = new GameTalkMessage("Fifa");
            msg.AddKeyContent("k", "v");
            msg.AddChunkData(System.Text.Encoding.ASCII.GetBytes("Forged"), (uint)GameTalkMessage.InternalType.Sender);
            msg.AddChunkData(BitConverter.GetBytes(7u), GameTalkChunkType.SYNCRONIZED_MESSAGE_RESULT);
            byte[] wire = msg.GetBuffer();

            // The false argument leaves the buffer unparsed, and GetBuffer then returns exactly
            // the bytes received.
            GameTalkMessage routed = new GameTalkMessage(wire, false);
            Assert.Equal(wire, routed.GetBuffer());
            Assert.Equal("Fifa", routed.ChannelId);

            // After both additions the parsed message reports "Game.PC": the first sender added
            // here wins over both the forged chunk and the one added after it.
            routed.AddChunkData(System.Text.Encoding.ASCII.GetBytes("Game.PC"), (uint)GameTalkMessage.InternalType.Sender);
            routed.AddChunkData(System.Text.Encoding.ASCII.GetBytes("Again"), (uint)GameTalkMessage.InternalType.Sender);
            GameTalkMessage received = new GameTalkMessage(routed.GetBuffer());

            Assert.Equal("Game.PC", received.Sender);
            Assert.Equal("v", received.GetContentAsString(0));
            uint id = 0;
            // The synchronized-result chunk holding 7 is still present after the sender chunks
            // were added.
            Assert.True(SyncReplyGameTalkMessage.GetSynchroId(received, ref id));
            Assert.Equal(7u, id);
            // A chunk type that was never added gives null, and so does asking a fresh message for
            // its sender chunk.
            Assert.Null(received.GetChunkData(0x99));
            Assert.Null(new GameTalkMessage("Fifa").GetChunkData((uint)GameTalkMessage.InternalType.Sender));
        }

        [Fact]
        public void PlatformWriterAndReaderAgreeInBothEndians()
        {
            foreach (bool bigEndian in new[] { true, false })
            {
                MemoryStream ms = new MemoryStream();
                // Each pass writes a byte, an int, a uint and a string in the chosen byte order.
                PlatformBinaryWriter w = new PlatformBinaryWriter(bigEndian, ms);
                w.Write((byte)9);
                w.Write(0x01020304);
                w.Write(5u);
                w.Write("abcd");
                w.Flush();
                byte[] bytes = ms.ToArray();

                // one byte, three bytes of padding, then the int in the platform's order
                Assert.Equal(bigEndian ? new byte[] { 1, 2, 3, 4 } : new byte[] { 4, 3, 2, 1 }, new ArraySegment<byte>(bytes, 4, 4));
                Assert.Equal(new byte[] { 0, 0, 0 }, new ArraySegment<byte>(bytes, 1, 3));
                // The last byte written is zero.
                Assert.Equal(0, bytes[bytes.Length - 1]);

                // a console leaves its padding uninitialised: it is skipped byte by byte
                bytes[1] = bytes[2] = bytes[3] = 0xCD;
                PlatformBinaryReader r = new PlatformBinaryReader(bigEndian, new MemoryStream(bytes));
                // The reader starts at position 0; after ReadPadding(1), ReadInt32 takes bytes 4
                // to 7, past the byte and its three padding bytes.
                r.ReadPadding(1);
                Assert.Equal(0x01020304, r.ReadInt32());
                // No read is made for the 5u: ReadString starts where it was written and still
                // returns "abcd".
                Assert.Equal("abcd", r.ReadString());
            }
        }

        [Fact]
        public void RegisteredTargetIsFoundByTheNameItWasStoredUnder()
        {
            // A random suffix keeps the registry name unique for each run.
            string name = "Game.PS3" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True(Configuration.Instance.AddOrUpdateRegisteredTarget(new Target(name, "PS3", "", "127.0.0.1", false, 9876)));
            try
            {
                // Looked up with the same port the target was stored with.
                Target target = Configuration.Instance.GetRegisteredTarget(name, 9876);
                Assert.Equal("PS3", target.Platform);
                target.SameIpAddressAndPortAsServer = true;
                // Clone keeps a flag that was changed after the lookup.
                Assert.True(((Target)target.Clone()).SameIpAddressAndPortAsServer);
            }
            finally
            {
                // Runs in finally, so a failed assert still leaves no registry entry behind.
                RegistrySettings.RegistryKeyArea.DeleteSubKeyTree(@"Software\PririTia Inc.\GameTalkServer\" + name);
            }
        }

        /// <summary>
        /// Runs the GameTalkConfig program in this process by invoking its entry point with args,
        /// and returns what it printed. Console.Out is put back in finally even when the program
        /// throws.
        /// </summary>
        static string RunConfig(params string[] args)
        {
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assembly.Load("GameTalkConfig").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }

        [Fact]
        public void GameTalkConfigWritesTheStoredPortAndKeepsAnUnchangedFile()
        {
            object oldPort = RegistrySettings.GetValue("Port");
            // Stores 19876 as the Port setting; the finally block restores the old value.
            Configuration.Instance.SetGameTalkServerPortNum(19876);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".h");
            try
            {
                Assert.Contains("Generating new", RunConfig("-header", file));
                Assert.Contains("const int gGameTalkServerPort = 19876;", File.ReadAllText(file));
                DateTime written = File.GetLastWriteTimeUtc(file);

                // A second run with unchanged settings prints nothing and leaves the file's write
                // time alone.
                Assert.Equal("", RunConfig("-header", file));
                Assert.Equal(written, File.GetLastWriteTimeUtc(file));

                // -data writes to the same file, which then ends with the port on a line of its
                // own.
                RunConfig("-data", file);
                Assert.EndsWith(Environment.NewLine + "19876" + Environment.NewLine, File.ReadAllText(file));
                // -cpp yields the usage text.
                Assert.Contains("Usage:", RunConfig("-cpp"));
            }
            finally
            {
                File.Delete(file);
                RegistrySettings.SetValue("Port", oldPort);
            }
        }
    }
}
