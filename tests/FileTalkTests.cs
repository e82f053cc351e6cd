/*
 * Runs the FileTalk service end to end inside the test process. FileTalkFixture starts a TcpServer
 * router on a free port and connects the GameTalkManager singleton to it under the FileTalk server
 * ID. It then builds FileTalkManager on that connection. Each test creates Game clients that send
 * requests to that ID and queue every reply arriving on the FileTalk channels, so a test reads
 * replies in arrival order with Next. A request carries its message id as the first key, in the
 * game's current byte order, and its arguments as key/content pairs, often with the value placed
 * in the key name. Tests work in their own folder under the fixture's temporary Root.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DRASANEX.FileTalk;
using DRASANEX.FileTalkMessages;
using DRASANEX.GameTalk;
using DRASANEX.GameTalkMessages;
using DRASANEX.GameTalkRouter;
using Xunit;

namespace GameTalk.Tests
{
    /// <summary>
    /// A router in this process and the FileTalk side joined as FileTalkServer joins it:
    /// GameTalkManager connected as Service.FileTalk, FileTalkManager initialized on it.
    /// </summary>
    public class FileTalkFixture : IDisposable
    {
        public TcpServer Server;
        public string Root;
        /// <summary>
        /// Read in the field initializer, before the constructor stores a new port, so Dispose can
        /// put the registry Port back exactly as it was.
        /// </summary>
        private object mOldPort = RegistrySettings.GetValue("Port");

        public FileTalkFixture()
        {
            // Scans upward from 19400 and keeps the first port a listener can open and close
            // again; the router is then started on that port.
            int port = 19400;
            for (; port < 19500; port++)
            {
                try
                {
                    TcpListener probe = new TcpListener(IPAddress.Any, port);
                    probe.Start();
                    probe.Stop();
                    break;
                }
                catch (SocketException) { }
            }
            // TcpServer is constructed without a port argument, so the port has to be stored
            // through Configuration before Start is called.
            Configuration.Instance.SetGameTalkServerPortNum(port);
            Server = new TcpServer();
            Server.Start();

            // the test's router is the server: no server or monitor is installed for this client
            FieldInfo config = typeof(GameTalkInstance).GetField("mGameTalkConfig", BindingFlags.NonPublic | BindingFlags.Instance);
            ((GameTalkInstance.GameTalkConfig)config.GetValue(GameTalkManager.Instance)).AutoInstallGameTalkServer = false;
            // Joins the router under the FileTalk server ID, the same ID Game.Send addresses every
            // request to.
            GameTalkManager.Instance.Initialize(FileTalkMessage.sFileTalkServerID, "localhost", "PC", true);
            // FileTalkManager is handed the GameTalkManager instance that was initialized just
            // above.
            FileTalkManager.Instance.Initialize(GameTalkManager.Instance);
            Thread.Sleep(200);   // the router takes the FileTalk channel filter before a game's first request

            // A fresh GUID-named folder per fixture, so repeated runs do not collide; Dispose
            // removes it together with everything the tests wrote.
            Root = Path.Combine(Path.GetTempPath(), "filetalk-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
        }

        public void Dispose()
        {
            // Tear-down runs in reverse of set-up: FileTalk is released before the GameTalk
            // connection it was built on is shut down, and the router stops only after that.
            FileTalkManager.Instance.ReleaseInstance();
            try
            {
                GameTalkManager.Instance.Shutdown();
            }
            catch (ObjectDisposedException) { }   // as in Game.Dispose
            Server.Stop();
            // Restores the Port value captured in the field initializer, undoing
            // SetGameTalkServerPortNum.
            RegistrySettings.SetValue("Port", mOldPort);
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// A game: a GameTalk client that sends FileTalk requests to Service.FileTalk and collects the replies.
    /// </summary>
    internal class Game : IDisposable
    {
        /// <summary>
        /// Channel used by every Request; the reply handler registered in the constructor listens
        /// on the FileTalk channel prefix instead.
        /// </summary>
        public const string Channel = "FileTalk.Transaction.Test";
        private GameTalkInstance mClient;
        /// <summary>
        /// Filled by the client's message handler and drained by Next, which waits up to five
        /// seconds for each reply.
        /// </summary>
        private BlockingCollection<GameTalkMessage> mReplies = new BlockingCollection<GameTalkMessage>();
        public string Name;
        /// <summary>
        /// Byte order this game uses to write the message id in Send and to read it in
        /// Next(expectedId); a test sets it to false after telling the service to use
        /// little-endian.
        /// </summary>
        public bool BigEndian = true;

        public Game(string name)
        {
            Name = name;
            // Each Game is a client of its own with its own name, which every request also carries
            // as a key (see Request).
            mClient = new GameTalkInstance(name, "localhost", GameTalkInstance.InitializationOptions.NoAutoGameTalkServerOrMonitorInstall);
            // Every message on a channel matching the FileTalk prefix is queued, so replies to all
            // requests land in one ordered queue.
            Assert.True(mClient.RegisterMessageHandler(m => mReplies.Add(m), FileTalkMessage.sFileTalkChannelPrefix));
        }

        public void Send(string channel, FileTalkMessage.MessageID id, params object[] keysAndContents)
        {
            GameTalkMessage message = new GameTalkMessage(channel);
            // The first key carries the message id as enum index bytes in this game's byte order;
            // its name is empty except for InitMessage, whose key is named after the id.
            message.AddKeyContentAsBinary(id == FileTalkMessage.MessageID.InitMessage ? id.ToString() : "", ClientContext.GetEnumIndexBytes((int)id, BigEndian));
            // The remaining arguments come in pairs, key then content: byte[] content is added as
            // binary and anything else is cast to string, so an odd count or a non-string key
            // throws. Example: ("4", "") adds key "4" with empty content.
            for (int i = 0; i < keysAndContents.Length; i += 2)
            {
                if (keysAndContents[i + 1] is byte[])
                    message.AddKeyContentAsBinary((string)keysAndContents[i], (byte[])keysAndContents[i + 1]);
                else
                    message.AddKeyContentAsString((string)keysAndContents[i], (string)keysAndContents[i + 1]);
            }
            // Addressed to the FileTalk server ID; the assert fails the test if the client reports
            // that the send did not go out.
            Assert.True(mClient.Send(FileTalkMessage.sFileTalkServerID, message));
        }

        /// <summary>
        /// Puts the game's name in as a key with the path as its content. A request for "/a/b" from
        /// "Game.Get" therefore has the id key, then "Game.Get" = "/a/b", then the extra pairs.
        /// </summary>
        public void Request(FileTalkMessage.MessageID id, string path, params object[] keysAndContents)
        {
            List<object> all = new List<object> { Name, path };
            all.AddRange(keysAndContents);
            Send(Channel, id, all.ToArray());
        }

        public GameTalkMessage Next()
        {
            GameTalkMessage reply;
            // Fails with a message, rather than waiting forever, when no reply is queued within
            // 5000 ms.
            Assert.True(mReplies.TryTake(out reply, 5000), "no FileTalk reply within 5s");
            return reply;
        }

        public GameTalkMessage Next(FileTalkMessage.MessageID expectedId)
        {
            GameTalkMessage reply = Next();
            // Decodes the id bytes of key 0 in the same byte order the game uses when sending.
            Assert.Equal((int)expectedId, ReadInt(reply.GetContentAsBinary(0), 0, BigEndian));
            return reply;
        }

        public void Dispose()
        {
            try
            {
                mClient.Shutdown();
            }
            catch (ObjectDisposedException) { }   // Connection.Close races the read thread closing the socket the server shut
        }

        /// <summary>
        /// Builds an unsigned value from size bytes: the byte shifted by 8*i is taken from the end
        /// of the range when bigEndian. Example: {0,0,1,2} big-endian gives 2 | 1&lt;&lt;8 = 258,
        /// while little-endian gives 1&lt;&lt;16 | 2&lt;&lt;24. Because bytes widen as unsigned,
        /// four 0xFF bytes give 4294967295, not -1.
        /// </summary>
        public static long ReadInt(byte[] bytes, int offset, bool bigEndian, int size = 4)
        {
            long value = 0;
            for (int i = 0; i < size; i++)
                value |= (long)bytes[offset + (bigEndian ? size - 1 - i : i)] << (8 * i);
            return value;
        }

        public static string ErrorText(GameTalkMessage reply)
        {
            // Key 1 holds the error, and empty content means success. Otherwise the text starts at
            // offset 4 and the final byte is left off, so a 12-byte content yields 7 characters.
            byte[] error = reply.GetContentAsBinary(1);
            return error.Length == 0 ? "" : Encoding.ASCII.GetString(error, 4, error.Length - 5);
        }
    }

    public class FileTalkTests : IClassFixture<FileTalkFixture>
    {
        private FileTalkFixture mFixture;

        public FileTalkTests(FileTalkFixture fixture)
        {
            mFixture = fixture;
        }

        /// <summary>
        /// Each test gets its own GUID-named folder under the fixture's Root, so tests sharing the
        /// fixture do not see each other's files.
        /// </summary>
        private string NewFolder()
        {
            string folder = Path.Combine(mFixture.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void FileInfoAnswersFileAndFolderEntriesAndErrorForMissingPath()
        {
            string folder = NewFolder();
            string file = Path.Combine(folder, "save.dat");
            File.WriteAllBytes(file, new byte[300]);
            Directory.CreateDirectory(Path.Combine(folder, "levels"));

            using (Game game = new Game("Game.Info"))
            {
                // Key 2 of an info reply is a block: an 8-byte entry count, then 48 bytes (six
                // 8-byte fields) per entry, then each entry's full path ending in a zero byte. All
                // fields are read big-endian here.
                game.Request(FileTalkMessage.MessageID.FileInfoRequest, file);
                GameTalkMessage reply = game.Next(FileTalkMessage.MessageID.FileInfoResponse);
                byte[] infos = reply.GetContentAsBinary(2);
                Assert.Equal(1, Game.ReadInt(infos, 0, true, 8));                                   // one entry
                Assert.Equal(300, Game.ReadInt(infos, 16, true, 8));                                // its size
                Assert.Equal(0, Game.ReadInt(infos, 24, true, 8));                                  // flags: a file
                Assert.Equal(File.GetLastWriteTime(file).Ticks, Game.ReadInt(infos, 40, true, 8));  // modified
                // The path text starts after the count and one record, at 8 + 48 = 56.
                Assert.Equal(file + "\0", Encoding.ASCII.GetString(infos, 8 + 6 * 8, infos.Length - 8 - 6 * 8));

                game.Request(FileTalkMessage.MessageID.FileInfoRequest, folder);
                infos = game.Next(FileTalkMessage.MessageID.FileInfoResponse).GetContentAsBinary(2);
                Assert.Equal(2, Game.ReadInt(infos, 0, true, 8));
                // With two records the names begin at 8 + 96 = 104.
                string names = Encoding.ASCII.GetString(infos, 8 + 2 * 6 * 8, infos.Length - 8 - 2 * 6 * 8);
                Assert.Contains(file + "\0", names);
                Assert.Contains(Path.Combine(folder, "levels") + "\0", names);
                // Records are taken to follow the order of the names. If the file's name comes
                // first, the folder is record 1 and its flags lie at 8 + 48 + 16 = 72.
                int dirEntry = names.StartsWith(file) ? 1 : 0;
                Assert.Equal(1, Game.ReadInt(infos, 8 + dirEntry * 48 + 16, true, 8));             // flags: a directory

                // A path that does not exist still gets a FileInfoResponse, with error text and an
                // empty info block.
                game.Request(FileTalkMessage.MessageID.FileInfoRequest, Path.Combine(folder, "missing"));
                reply = game.Next(FileTalkMessage.MessageID.FileInfoResponse);
                Assert.NotEqual("", Game.ErrorText(reply));
                Assert.Empty(reply.GetContentAsBinary(2));
            }
        }

        /// <summary>
        /// Sends a GetFileRequest with the chunk size as a key with empty content, plus any offset
        /// and size pairs. It then reads one reply whose key 2 content is the size being sent, then
        /// one reply per chunk whose key 2 is named "File", then a final "Done" without error. It
        /// returns the chunk lengths, and content receives the chunks joined in order.
        /// </summary>
        private static List<int> GetFile(Game game, string path, string chunkSize, out string fileSize, out byte[] content, params object[] offsetAndSize)
        {
            List<object> keys = new List<object> { chunkSize, "" };
            keys.AddRange(offsetAndSize);
            game.Request(FileTalkMessage.MessageID.GetFileRequest, path, keys.ToArray());

            fileSize = game.Next(FileTalkMessage.MessageID.GetFileResponse).GetContentAsString(2);
            List<int> chunks = new List<int>();
            MemoryStream received = new MemoryStream();
            GameTalkMessage reply;
            // Loops while key 2 is named "File"; the first reply with another key must be "Done".
            while ((reply = game.Next(FileTalkMessage.MessageID.GetFileResponse)).GetKey(2) == "File")
            {
                byte[] chunk = reply.GetContentAsBinary(2);
                chunks.Add(chunk.Length);
                received.Write(chunk, 0, chunk.Length);
            }
            Assert.Equal("Done", reply.GetKey(2));
            Assert.Equal("", Game.ErrorText(reply));
            content = received.ToArray();
            return chunks;
        }

        [Fact]
        public void GetFileSendsSizeChunksAndDoneOrFileDoesNotExist()
        {
            string file = Path.Combine(NewFolder(), "level.bin");
            byte[] bytes = Encoding.ASCII.GetBytes("0123456789");
            File.WriteAllBytes(file, bytes);

            using (Game game = new Game("Game.Get"))
            {
                string fileSize;
                byte[] content;
                // 10 bytes in chunks of 4 come back as 4, 4 and the remaining 2.
                Assert.Equal(new List<int> { 4, 4, 2 }, GetFile(game, file, "4", out fileSize, out content));
                Assert.Equal("10", fileSize);
                Assert.Equal(bytes, content);

                // For a missing file no size reply comes: the very first reply is already "Done"
                // with the error.
                game.Request(FileTalkMessage.MessageID.GetFileRequest, file + ".missing", "4", "");
                GameTalkMessage reply = game.Next(FileTalkMessage.MessageID.GetFileResponse);
                Assert.Equal("Done", reply.GetKey(2));
                Assert.StartsWith("File doesn't exist", Game.ErrorText(reply));
            }
        }

        [Theory]
        [InlineData(8, "4", null, null, new int[] { 4, 4 }, "01234567")]      // exact multiple: no empty last chunk
        [InlineData(10, "3", "2", "5", new int[] { 3, 2 }, "23456")]          // offset and size: only that part
        public void GetFileChunkArithmetic(int fileLength, string chunkSize, string offset, string size, int[] expectedChunks, string expected)
        {
            string file = Path.Combine(NewFolder(), "chunks.bin");
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes("0123456789".Substring(0, fileLength)));

            // The chunk size in the name gives each data row its own client name.
            using (Game game = new Game("Game.Chunks" + chunkSize))
            {
                string fileSize;
                byte[] content;
                // Offset and size are two more key-only pairs; the first row sends none and gets
                // the whole file.
                object[] part = offset == null ? new object[0] : new object[] { offset, "", size, "" };
                Assert.Equal(new List<int>(expectedChunks), GetFile(game, file, chunkSize, out fileSize, out content, part));
                // The reported size is that of the part sent. In the second row it is 5, not the
                // file's 10, and bytes 2 to 6 arrive as a chunk of 3 and one of 2.
                Assert.Equal(expected.Length.ToString(), fileSize);
                Assert.Equal(expected, Encoding.ASCII.GetString(content));
            }
        }

        /// <summary>
        /// Uploads text as one header request, then one "File" request per 3-byte chunk, then
        /// expects a single "Done" reply with no error. The header carries the byte count as a key,
        /// plus an "append" key when appending. Example: "hello world" is 11 bytes, sent as chunks
        /// of 3, 3, 3 and 2.
        /// </summary>
        private static void SendFile(Game game, string path, string text, bool append)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            if (append)
                game.Request(FileTalkMessage.MessageID.SendFileRequest, path, bytes.Length.ToString(), "", "append", "");
            else
                game.Request(FileTalkMessage.MessageID.SendFileRequest, path, bytes.Length.ToString(), "");
            for (int offset = 0; offset < bytes.Length; offset += 3)
            {
                byte[] chunk = new byte[Math.Min(3, bytes.Length - offset)];
                Array.Copy(bytes, offset, chunk, 0, chunk.Length);
                game.Request(FileTalkMessage.MessageID.SendFileRequest, path, "File", chunk);
            }
            // Only one SendFileResponse is read, after all chunks; no reply is taken per chunk.
            GameTalkMessage reply = game.Next(FileTalkMessage.MessageID.SendFileResponse);
            Assert.Equal("Done", reply.GetKey(2));
            Assert.Equal("", Game.ErrorText(reply));
        }

        [Fact]
        public void SendFileWritesChunksIntoNewFolders()
        {
            // Neither saves nor slot1 exists beforehand, so reading the file back shows the
            // service created the missing folders.
            string file = Path.Combine(NewFolder(), "saves", "slot1", "game.sav");
            using (Game game = new Game("Game.Send"))
            {
                SendFile(game, file, "hello world", false);
                Assert.Equal("hello world", File.ReadAllText(file));
            }
        }

        [Fact]
        public void SendFileOverwritesUnlessAppend()
        {
            string file = Path.Combine(NewFolder(), "log.txt");
            // The old content is longer than the new one, so reading back exactly "first" shows
            // the file was truncated and not just written over from the start.
            File.WriteAllText(file, "a much longer old content");
            using (Game game = new Game("Game.Append"))
            {
                SendFile(game, file, "first", false);
                Assert.Equal("first", File.ReadAllText(file));
                // With append, the new bytes go after the existing content.
                SendFile(game, file, "+second", true);
                Assert.Equal("first+second", File.ReadAllText(file));
            }
        }

        [Fact]
        public void NotificationsReachTheClientForEachChange()
        {
            string folder = NewFolder();
            using (Game game = new Game("Game.Notify"))
            {
                // The filter flags are combined with OR and sent as a decimal string in a key
                // name.
                int flags = (int)(FileTalkMessage.NotifyFilterFlags.FileName | FileTalkMessage.NotifyFilterFlags.LastWrite | FileTalkMessage.NotifyFilterFlags.Size);
                game.Request(FileTalkMessage.MessageID.FileNotificationRequest, folder, flags.ToString(), "");
                Thread.Sleep(500);   // the watcher starts on the ClientContext's thread

                string file = Path.Combine(folder, "watched.txt");
                string renamed = Path.Combine(folder, "renamed.txt");
                File.WriteAllText(file, "");
                // The pauses keep the create, change, rename and delete events apart.
                Thread.Sleep(200);
                File.AppendAllText(file, "changed");
                Thread.Sleep(200);
                File.Move(file, renamed);
                Thread.Sleep(200);
                File.Delete(renamed);

                // Mono on Linux reports a rename as Created (new name) and Deleted (old name)
                HashSet<string> seen = new HashSet<string>();
                // Reads until a create, a change, a delete and a rename in either form have each
                // been seen. Repeated events just land in the set again, and an event that never
                // comes ends the test through Next's five-second timeout.
                while (!(seen.Contains("Created watched.txt") && seen.Contains("Changed watched.txt") && seen.Contains("Deleted renamed.txt")
                    && (seen.Contains("Renamed renamed.txt") || seen.Contains("Created renamed.txt"))))
                {
                    GameTalkMessage notification = game.Next(FileTalkMessage.MessageID.FileNotificationResponse);
                    Assert.Equal("", Game.ErrorText(notification));
                    // Key 2 holds the event kind as a big-endian int and key 3 the path it
                    // concerns; for Renamed, key 4 holds the old path.
                    FileTalkMessage.EventHandler what = (FileTalkMessage.EventHandler)Game.ReadInt(notification.GetContentAsBinary(2), 0, true);
                    seen.Add(what + " " + Path.GetFileName(notification.GetContentAsString(3)));
                    if (what == FileTalkMessage.EventHandler.Renamed)
                        Assert.Equal(file, notification.GetContentAsString(4));
                }

                // A folder that does not exist gets a reply with error text instead of a watcher.
                game.Request(FileTalkMessage.MessageID.FileNotificationRequest, Path.Combine(folder, "missing", "x"), flags.ToString(), "");
                Assert.NotEqual("", Game.ErrorText(game.Next(FileTalkMessage.MessageID.FileNotificationResponse)));
            }
        }

        /// <summary>
        /// True when a FileInfoRequest for the path comes back without error, which shows whether a
        /// relative path resolves against the game's file root.
        /// </summary>
        private static bool Resolves(Game game, string relativePath)
        {
            game.Request(FileTalkMessage.MessageID.FileInfoRequest, relativePath);
            return Game.ErrorText(game.Next(FileTalkMessage.MessageID.FileInfoResponse)) == "";
        }

        [Fact]
        public void RootsActOnTheSenderAndInitMessageSwitchesToLittleEndian()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "rooted.txt"), "");
            using (Game game = new Game("Game.Roots"))
            {
                Assert.False(Resolves(game, "rooted.txt"));
                // Root commands go to the config channel rather than Channel, and apply only to
                // the game that sent them.
                game.Send(FileTalkMessage.sFileTalkConfigChannel, FileTalkMessage.MessageID.SetClientFileRoot, "FileRoot", folder);
                Assert.True(Resolves(game, "rooted.txt"));
                // Removing the root sends an empty content.
                game.Send(FileTalkMessage.sFileTalkConfigChannel, FileTalkMessage.MessageID.RemoveClientFileRoot, "FileRoot", "");
                Assert.False(Resolves(game, "rooted.txt"));

                // Content {0} switches the service to little-endian for this game; the next line
                // makes the game write its own id bytes the same way.
                game.Send(FileTalkMessage.sFileTalkConfigChannel, FileTalkMessage.MessageID.InitMessage, "BigEndian", new byte[] { 0 });
                game.BigEndian = false;
                game.Request(FileTalkMessage.MessageID.FileInfoRequest, folder);
                // Next() without an id is used here because the raw bytes of key 0 are what is
                // checked.
                Assert.Equal(new byte[] { 1, 0, 0, 0 }, game.Next().GetContentAsBinary(0));   // FileInfoResponse, little-endian
            }
        }

        [Fact]
        public void TentativeRootAppliesOnlyOnceAccepted()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "rooted.txt"), "");
            using (Game game = new Game("Game.PC"))
            {
                // Accepting while nothing is tentative has no effect on lookups.
                game.Send(FileTalkMessage.sFileTalkConfigChannel, FileTalkMessage.MessageID.AcceptTentativeFileRoot, "Accept", "");   // nothing tentative yet
                Assert.False(Resolves(game, "rooted.txt"));

                // A root set in-process for this client name is only tentative: lookups keep
                // failing until the game accepts it.
                FileTalkManager.Instance.SetFileRootForClient("Game.PC", folder);
                Thread.Sleep(500);   // the installer's message goes through the sender's own ClientContext
                Assert.False(Resolves(game, "rooted.txt"));

                game.Send(FileTalkMessage.sFileTalkConfigChannel, FileTalkMessage.MessageID.AcceptTentativeFileRoot, "Accept", "");
                Assert.True(Resolves(game, "rooted.txt"));
            }
        }
    }
}
