/*
 * Runs a shared battle between two players. The test process plays Bob, and a second dotnet
 * process runs the example build as Alice. Both processes are pointed, through environment
 * variables, at one temporary folder that serves as the shared Steam directory. AsBob creates that
 * folder and Bob's identity, Alice launches the child process, sends it commands on standard input
 * and collects its output, and Until steps Bob's frames and Steam callbacks until a wanted line
 * appears. The last two tests feed RemoteBattle hand-built byte messages to check how stale and
 * corrupt data are handled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Steamworks;
using UnityEngine;
using Xunit;

namespace RapBattle.Tests
{
    // Shared battles over the Steam stand-in (src/Multiplayer.cs): the tests are Bob, watching; Alice is the
    // example, run as a second process sharing the stand-in's folder.
    public class MultiplayerTests
    {
        /// <summary>
        /// Owns Alice's process. Dispose asks it to quit, and kills it if it is still running after
        /// ten seconds.
        /// </summary>
        sealed class Alice : IDisposable
        {
            readonly Process process;
            /// <summary>
            /// This buffer is filled from the thread that reads the output, so every access takes
            /// its lock.
            /// </summary>
            readonly StringBuilder output = new StringBuilder();
            public Alice(string steam)
            {
                // tail is the build output path relative to the project folder three levels up.
                // The example's dll is looked for under the same relative path inside the example
                // project, so both builds use the same configuration.
                string tail = Path.GetRelativePath(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../..")), AppContext.BaseDirectory);
                string example = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../example", tail, "FunkinIsFuel.Example.dll"));
                // Alice works in her own subfolder of the shared directory.
                string work = Path.Combine(steam, "alice");
                Directory.CreateDirectory(work);
                // Standard input and output are redirected so that Do can send commands and Log
                // can read what she prints.
                var info = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
                info.ArgumentList.Add(example);
                // The game data folder is passed as the argument, so Alice scans the same songs as
                // Bob.
                info.ArgumentList.Add(Game.Data);
                info.Environment["STEAM_STANDIN_DIR"] = steam;
                // Alice is id 1001 and Bob is 1002 (set in AsBob), which makes them two distinct
                // players in the shared folder.
                info.Environment["STEAM_STANDIN_ID"] = "1001";
                info.Environment["STEAM_STANDIN_NAME"] = "Alice";
                process = Process.Start(info);
                // Output lines arrive on a background thread, and this lock matches the one in
                // Log.
                process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
            }
            public string Log { get { lock (output) return output.ToString(); } }
            public void Do(string command) { process.StandardInput.WriteLine(command); process.StandardInput.Flush(); }
            public void Dispose()
            {
                // Any failure while sending quit or waiting is ignored, so the Kill below still
                // runs.
                try { Do("quit"); process.WaitForExit(10000); } catch (Exception) { }
                if (!process.HasExited) process.Kill();
            }
        }

        // Bob's frames in real time, with Steam's callbacks, until his log (or Alice's) has the text.
        static void Until(Func<string> log, string text, float seconds = 30f)
        {
            // Each pass runs Bob's Steam callbacks and one frame, then sleeps 15 ms to give
            // Alice's process time to work. The test fails, showing the whole log, once the time
            // limit is used up without the text appearing.
            var clock = Stopwatch.StartNew();
            while (!log().Contains(text))
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "no \"" + text + "\" in:\n" + log());
                SteamClient.RunCallbacks();
                Host.Step(Game.Frame);
                Thread.Sleep(15);
            }
        }

        static void AsBob(Action<string> test)
        {
            // Each test gets a fresh GUID folder, so lobbies and messages from one test cannot
            // reach another.
            string steam = Path.Combine(Path.GetTempPath(), "funkin-steam-" + Guid.NewGuid());
            Directory.CreateDirectory(steam);
            Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", steam);
            Environment.SetEnvironmentVariable("STEAM_STANDIN_ID", "1002");
            Environment.SetEnvironmentVariable("STEAM_STANDIN_NAME", "Bob");
            try { test(steam); }
            finally
            {
                // Clearing the directory variable and starting a new level stops Bob from using
                // the folder that is deleted next. Errors while deleting are ignored.
                Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", null);
                Game.NewLevel();
                try { Directory.Delete(steam, true); } catch (Exception) { }
            }
        }

        [Fact]
        public void BobWatchesAlicesBattleFromStartToResult()
        {
            AsBob(steam =>
            {
                // NewLevel returns a log mark, so Game.Since(mark) reads only the lines logged
                // from this level on.
                int mark = Game.NewLevel("Level 0-1");          // the example's level
                using (var alice = new Alice(steam))
                {
                    // Waits for Alice's song scan before joining, so she is ready to take
                    // commands.
                    Until(() => alice.Log, "Found 4 FNF charts");
                    // Bob and Alice both join lobby 7, and each then logs that the other has the
                    // mod.
                    SteamMatchmaking.JoinLobby(7);
                    alice.Do("lobby 7");
                    Until(() => Game.Since(mark), "Multiplayer: Alice has FUNKIN' IS FUEL 1.0.2.");
                    Until(() => alice.Log, "Multiplayer: Bob has FUNKIN' IS FUEL 1.0.2.");
                    Assert.Contains("1 other player, 1 with FUNKIN' IS FUEL: Alice.", Net.Status());

                    // Alice queues the song with the attacks in her mic menu and throws her mic; she presses nothing.
                    alice.Do("key N");
                    // N opens her menu, the click queues Overdrive, the second N closes the menu
                    // and M throws the mic.
                    alice.Do("click Overdrive  (Stand-in Mod)");
                    alice.Do("key N");
                    alice.Do("key M");
                    Until(() => Game.Since(mark), "Multiplayer: Alice started a rap battle vs FILTH.");
                    Until(() => Game.Since(mark), "Watching Alice's rap battle vs FILTH.");
                    // Bob's copy of the battle is marked remote and is followed from Alice's
                    // messages.
                    RapBattle watched = RapBattle.Active;
                    Assert.True(watched.IsRemote);
                    // The song info in Bob's log shows he received the song Alice queued.
                    Until(() => Game.Since(mark), "Now playing: Overdrive [normal] from Stand-in Mod - 18 notes, ");
                    Assert.Contains("events in total, 3 attacks.", Game.Since(mark));
                    Until(() => Host.ScreenText, "WATCHING ALICE");
                    Until(() => Game.Since(mark), "Alice lost their rap battle at ");
                    // Alice presses no keys, so she keeps missing notes until she loses.
                    Assert.True(watched.Misses > 5);
                    Until(() => Game.Since(mark), "[HUD] <color=#ff4d4d>Alice LOST THE RAP BATTLE</color>");
                }
                // Leaving the using block disposes Alice, and Bob logs her quit as a leave.
                Until(() => Game.Since(mark), "Multiplayer: Alice left.");
            });
        }

        [Fact]
        public void ALateJoinerCatchesUp()
        {
            AsBob(steam =>
            {
                int mark = Game.NewLevel("Level 0-1");          // the example's level
                using (var alice = new Alice(steam))
                {
                    Until(() => alice.Log, "Found 4 FNF charts");
                    // Alice creates lobby 8 alone and starts her battle before Bob joins it.
                    alice.Do("lobby 8");
                    Until(() => alice.Log, "Multiplayer: joined a Steam lobby (1 players)");
                    alice.Do("key M");
                    Until(() => alice.Log, "Now playing: ");
                    // Bob joins in the middle of the song and must still get the battle start and
                    // the song so he can watch to the end.
                    SteamMatchmaking.JoinLobby(8);
                    Until(() => Game.Since(mark), "Watching Alice's rap battle vs FILTH.");
                    Until(() => Game.Since(mark), "Now playing: ");
                    Until(() => Game.Since(mark), "Alice LOST THE RAP BATTLE");
                }
            });
        }

        /// <summary>
        /// Builds a Sync message in which every field derives from seq or is fixed. The test
        /// expects Score to be 100*seq and Combo and HeldMask both to equal seq, so seq 5 gives a
        /// score of 500.
        /// </summary>
        static byte[] Sync(int seq, float health)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(seq); w.Write((byte)2); w.Write(1000f * seq); w.Write(false); w.Write(health); w.Write(100f * seq);
            w.Write(seq); w.Write(seq); w.Write(0);
            for (int i = 0; i < 4; i++) w.Write(i);
            w.Write(1f); w.Write(2); w.Write((byte)5);
            return ms.ToArray();
        }

        [Fact]
        public void AStaleSyncIsIgnored()
        {
            var b = new RemoteBattle();
            // Seq 5 is applied. Seq 4 is older and the second seq 5 is a repeat, so both are
            // dropped and health stays at 1.5.
            b.Read(Net.Msg.Sync, new BinaryReader(new MemoryStream(Sync(5, 1.5f))));
            b.Read(Net.Msg.Sync, new BinaryReader(new MemoryStream(Sync(4, 0.2f))));
            b.Read(Net.Msg.Sync, new BinaryReader(new MemoryStream(Sync(5, 0.3f))));
            Assert.Equal((1.5f, 500f, 5, 5), (b.Health, b.Score, b.Combo, b.HeldMask));
            // Seq 6 is newer, so it is applied again.
            b.Read(Net.Msg.Sync, new BinaryReader(new MemoryStream(Sync(6, 0.9f))));
            Assert.Equal(0.9f, b.Health);
        }

        [Fact]
        public void ACorruptCountIsRefused()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            foreach (string s in new[] { "key", "id", "", "Base game", "Song", "Artist", "hard" }) w.Write(s);
            w.Write(1f); w.Write(1f); w.Write(1000f); w.Write(900f); w.Write(16);
            w.Write(1); w.Write(0f); w.Write(1); w.Write(120f);
            w.Write(int.MaxValue);                                   // notes
            // A count of int.MaxValue must be refused with InvalidDataException before anything is
            // stored, so HasSong stays false.
            var b = new RemoteBattle();
            Assert.Throws<InvalidDataException>(() => b.Read(Net.Msg.Song, new BinaryReader(new MemoryStream(ms.ToArray()))));
            Assert.False(b.HasSong);
            // NetIO.Count also refuses a negative count, here -1, with 10 as its second argument.
            Assert.Throws<InvalidDataException>(() => NetIO.Count(new BinaryReader(new MemoryStream(BitConverter.GetBytes(-1))), 10));
        }
    }
}
