/*
 * Tracks other Steam users (members of lobbies we are in and, when the friends option is on,
 * friends playing this game). It greets them on its own P2P channel to learn which ones have the
 * mod, and turns their battle messages into RemoteBattle records we can watch. Tick drives
 * everything each frame: it hooks the Steam callbacks once, drains incoming packets, reacts to a
 * level change, runs Maintain about once a second, then starts watching a suitable remote battle.
 * The peers, lobbies and Battles dictionaries are static state shared by the tick and the Steam
 * callbacks. Every packet begins with two marker bytes, a protocol byte and a Msg type, and every
 * battle message after Start carries the battle id so stale ones are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RapBattle
{
    // Multiplayer: every player with the mod may watch another player's rap battles.
    //
    // The mod finds its own peers: people in the same Steam lobby, and (switchable) Steam friends playing this game.
    // A peer answering a hello is known to have the mod. Everything runs through the mod's own P2P channel.
    // If Steam isn't there, this file does nothing at all.
    internal static class Net
    {
        /// <summary>
        /// Every send and every read uses this channel, so both ends must agree on it or packets
        /// are never seen.
        /// </summary>
        const int Channel = 31415;
        /// <summary>
        /// Handle drops any packet whose first two bytes differ from M0 and M1, and warns once per
        /// peer when the third byte differs from Proto.
        /// </summary>
        const byte M0 = (byte)'F', M1 = (byte)'I', Proto = 1;

        /// <summary>
        /// Written as the fourth header byte, so these values are part of the wire format shared
        /// with other players.
        /// </summary>
        internal enum Msg : byte
        {
            Hello = 1, HelloAck = 2, Start = 3, Song = 4, Sync = 5, Note = 6, Attack = 7, End = 8,
        }

        /// <summary>
        /// One other Steam user we have seen. HasMod turns true only once a valid message arrives
        /// from them; InLobby and IsFriend record how Maintain found them.
        /// </summary>
        internal class Peer
        {
            public ulong Id;
            public string Name = "";
            public bool HasMod, InLobby, IsFriend;
            public string Scene = "", Version = "";
            /// <summary>
            /// Starting at -100 makes the first Maintain pass greet at once, since now minus -100
            /// exceeds every retry interval.
            /// </summary>
            public float LastHeard = -100, LastHello = -100;
            /// <summary>
            /// Counts hellos sent; after 10 the retry interval for a peer without the mod grows
            /// from 3 s to 30 s.
            /// </summary>
            public int Hellos;
            public bool WarnedVersion;
        }

        /// <summary>
        /// Keyed by SteamId value; Touch keeps 0 and our own id out of it.
        /// </summary>
        static readonly Dictionary<ulong, Peer> peers = new Dictionary<ulong, Peer>();
        /// <summary>
        /// Lobbies we entered; Maintain removes one as soon as we are no longer listed among its
        /// members.
        /// </summary>
        static readonly Dictionary<ulong, Lobby> lobbies = new Dictionary<ulong, Lobby>();
        /// <summary>
        /// At most one battle per sender, keyed by the sender's SteamId.
        /// </summary>
        internal static readonly Dictionary<ulong, RemoteBattle> Battles = new Dictionary<ulong, RemoteBattle>();
        static string myName = "";
        /// <summary>
        /// hooked makes Hook run once; broken stops all multiplayer after 20 errors; wasOn lets
        /// switching the option off clear state just once.
        /// </summary>
        static bool hooked, broken, wasOn;
        static int errors;
        static string scene = "";
        static ulong me;
        static float nextMaintain;

        // The level we're in (after any new level has started). The fight picker uses it.
        internal static string Scene => scene;

        /// <summary>
        /// Wraps each tick so an exception never reaches the game loop. errors is never reset, so
        /// 20 failures over the whole session switch multiplayer off.
        /// </summary>
        internal static void Tick()
        {
            if (broken) return;
            try { TickSteam(); }
            catch (Exception e)
            {
                if (++errors >= 20) broken = true;
                // Only the first error and the one that switches multiplayer off are logged, so a
                // repeating error can't flood the log.
                if (errors == 1 || broken)
                    RapBattlePlugin.Log.LogWarning("Multiplayer error" + (broken ? " (multiplayer is off until the game restarts)" : "") + ": " + e);
            }
        }

        static void TickSteam()
        {
            if (!SteamClient.IsValid) return;
            if (!hooked) Hook();
            if (!RapBattlePlugin.Multiplayer.Value)
            {
                // Peers and battles are cleared only on the on-to-off change; lobbies stay tracked
                // while the option is off.
                if (wasOn) { peers.Clear(); Battles.Clear(); }
                wasOn = false;
                return;
            }
            wasOn = true;
            // Refreshed each tick because Touch and Send compare against it.
            me = SteamClient.SteamId.Value;
            if (myName.Length == 0) myName = SteamClient.Name ?? "";
            Receive();

            string now = SceneManager.GetActiveScene().name;
            // A level change discards every remote battle, since Handle and WatchIfAny only accept
            // battles whose scene matches ours.
            if (now != scene)
            {
                scene = now;
                // Someone else's fight in the old level is over as far as we're concerned.
                Battles.Clear();
                // The new hello carries our new scene, so peers update their record of us and, if
                // they are fighting here, send us their state.
                foreach (Peer p in peers.Values) if (p.HasMod) SendHello(p.Id, false);   // so anyone here finds us
            }
            if (Time.unscaledTime >= nextMaintain)
            {
                // Runs on unscaled time, so pausing the game doesn't stop it; the lobby callbacks
                // set nextMaintain to 0 to force a pass on the next tick.
                nextMaintain = Time.unscaledTime + 1f;
                Maintain();
            }
            WatchIfAny();
        }

        static void Hook()
        {
            // Set before subscribing, so Hook runs at most once even if a subscription throws.
            hooked = true;
            SteamMatchmaking.OnLobbyEntered += OnLobbyEntered;
            SteamMatchmaking.OnLobbyMemberJoined += OnMemberJoined;
            SteamMatchmaking.OnLobbyMemberLeave += OnMemberLeft;
            // A disconnect is handled exactly like leaving the lobby.
            SteamMatchmaking.OnLobbyMemberDisconnected += OnMemberLeft;
            SteamNetworking.OnP2PSessionRequest += OnSessionRequest;
        }

        /// <summary>
        /// Records the lobby and forces Maintain next tick so its members become peers at once.
        /// Exceptions are swallowed because this runs inside a Steam callback.
        /// </summary>
        static void OnLobbyEntered(Lobby lobby)
        {
            try
            {
                lobbies[lobby.Id.Value] = lobby;
                nextMaintain = 0;
                if (RapBattlePlugin.Multiplayer.Value)
                    RapBattlePlugin.Log.LogInfo("Multiplayer: joined a Steam lobby (" + lobby.MemberCount + " players). Looking for other FUNKIN' IS FUEL players.");
            }
            catch (Exception) { }
        }

        static void OnMemberJoined(Lobby lobby, Friend friend)
        {
            // Only lobbies we track count; the next Maintain pass turns the new member into a
            // peer.
            try { if (lobbies.ContainsKey(lobby.Id.Value)) nextMaintain = 0; } catch (Exception) { }
        }

        static void OnMemberLeft(Lobby lobby, Friend friend)
        {
            try
            {
                // Ignores lobbies we don't track and members we never knew.
                if (!lobbies.ContainsKey(lobby.Id.Value) || !peers.TryGetValue(friend.Id.Value, out Peer p)) return;
                p.InLobby = false;
                // A peer who is also a friend stays while the friends option is on; Maintain drops
                // them later if they stop playing this game.
                if (!p.IsFriend || !RapBattlePlugin.MultiplayerFriends.Value) Drop(p.Id);
            }
            catch (Exception) { }
        }

        static void OnSessionRequest(SteamId id)
        {
            // Requests are accepted only while multiplayer is on and the sender passes Allowed;
            // any other request is left unanswered.
            try { if (RapBattlePlugin.Multiplayer.Value && Allowed(id.Value)) SteamNetworking.AcceptP2PSessionWithUser(id); }
            catch (Exception) { }
        }

        // We only accept messages from someone we know is here: a lobby member, a Steam friend with the option on, or
        // someone we already know of.
        static bool Allowed(ulong id)
        {
            // Known peers pass first, so accepting them needs no lobby or friends-list scan.
            if (peers.ContainsKey(id)) return true;
            foreach (Lobby lobby in lobbies.Values) foreach (Friend m in lobby.Members) if (m.Id.Value == id) return true;
            // With the option on, any Steam friend passes here, even one not currently playing
            // this game.
            if (RapBattlePlugin.MultiplayerFriends.Value) return new Friend(Sid(id)).IsFriend;
            return false;
        }

        static SteamId Sid(ulong v) => new SteamId { Value = v };

        /// <summary>
        /// Returns the existing peer or makes one, and null for 0 or our own id. A name is filled
        /// in only while the stored one is empty; Handle overwrites it directly from hellos.
        /// </summary>
        static Peer Touch(ulong id, string name)
        {
            if (id == 0 || id == me) return null;
            if (!peers.TryGetValue(id, out Peer p)) peers[id] = p = new Peer { Id = id };
            if (!String.IsNullOrEmpty(name) && p.Name.Length == 0) p.Name = name;
            return p;
        }

        /// <summary>
        /// Marks the peer's battle Gone before removing it, so any code still holding that
        /// RemoteBattle can see it has ended.
        /// </summary>
        static void Drop(ulong id)
        {
            if (peers.TryGetValue(id, out Peer p) && p.HasMod) RapBattlePlugin.Log.LogInfo("Multiplayer: " + p.Name + " left.");
            peers.Remove(id);
            if (Battles.TryGetValue(id, out RemoteBattle b)) { b.Gone = true; Battles.Remove(id); }
        }

        // Once a second: who's still in a lobby we're in, who's still a Steam friend playing this, keep saying hello to the mod-less ones a little.
        static void Maintain()
        {
            // Lobbies we left are collected first and removed afterwards, because removing inside
            // the foreach over the dictionary would throw.
            var leftLobby = new List<ulong>();
            foreach (KeyValuePair<ulong, Lobby> pair in lobbies)
            {
                bool still = false;
                Lobby l = pair.Value;
                foreach (Friend m in l.Members) if (m.Id.Value == me) { still = true; break; }
                if (!still) leftLobby.Add(pair.Key);
            }
            foreach (ulong k in leftLobby) lobbies.Remove(k);

            // here collects everyone found this pass; any other peer is dropped, including one who
            // only ever sent us packets.
            var here = new HashSet<ulong>();
            foreach (Lobby lobby in lobbies.Values)
                foreach (Friend m in lobby.Members) { Peer p = Touch(m.Id.Value, m.Name); if (p != null) { p.InLobby = true; here.Add(p.Id); } }
            if (RapBattlePlugin.MultiplayerFriends.Value)
                foreach (Friend f in SteamFriends.GetFriends())
                    if (f.IsPlayingThisGame) { Peer p = Touch(f.Id.Value, f.Name); if (p != null) { p.IsFriend = true; here.Add(p.Id); } }
            // Iterates a copy of the keys because Drop removes from peers.
            foreach (ulong id in new List<ulong>(peers.Keys)) if (!here.Contains(id)) Drop(id);

            float now = Time.unscaledTime;
            foreach (Peer p in peers.Values)
            {
                // A mod peer is greeted every 15 s; a peer without the mod every 3 s for its first
                // 10 hellos, then every 30 s. Both the last hello and the last message must be
                // that old, so a mod peer heard from 5 s ago is not greeted.
                float every = p.HasMod ? 15f : (p.Hellos < 10 ? 3f : 30f);
                if (now - p.LastHello >= every && now - p.LastHeard >= every) { p.LastHello = now; p.Hellos++; SendHello(p.Id, false); }
            }
            foreach (ulong id in new List<ulong>(Battles.Keys))
            {
                RemoteBattle b = Battles[id];
                // A battle with no message for more than 12 s counts as over.
                if (now - b.LastHeard > 12f) { b.Gone = true; Battles.Remove(id); }
            }
        }

        // If there's a fight of theirs here and none of ours, go and watch it.
        static void WatchIfAny()
        {
            // A remote battle is watched only when we have no battle of our own, no pose editor is
            // open, the world isn't paused and our player is alive.
            if (Battles.Count == 0 || RapBattle.Active != null || PoseEditor.Active != null || WorldFreeze.Paused) return;
            NewMovement player = MicController.Player;
            if (player == null || player.dead) return;
            foreach (RemoteBattle b in Battles.Values)
            {
                // Result 0 or above means End arrived; Watched stops the same battle from being
                // watched twice.
                if (b.Gone || b.Watched || b.Result >= 0 || b.Scene != scene) continue;
                b.Watched = true;
                if (MicMenu.Active != null) MicMenu.Active.Close();
                // Watches one battle per call; any other waits for a later tick.
                RapBattle.Watch(b, player);
                return;
            }
        }

        // ---------- sending ----------

        internal static BinaryWriter Begin(Msg type, out MemoryStream ms)
        {
            // Writes the four header bytes. The caller adds the payload to w and sends
            // ms.ToArray().
            ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(M0); w.Write(M1); w.Write(Proto); w.Write((byte)type);
            return w;
        }

        static void SendHello(ulong to, bool ack)
        {
            MemoryStream ms;
            BinaryWriter w = Begin(ack ? Msg.HelloAck : Msg.Hello, out ms);
            // Payload order is version, scene, name, the same order Handle reads them in.
            w.Write(RapBattlePlugin.Version);
            w.Write(scene);
            w.Write(myName);
            Send(to, ms.ToArray(), true);
        }

        internal static void Send(ulong to, byte[] data, bool reliable)
        {
            if (!SteamClient.IsValid || to == me) return;
            // Payloads over 1,000,000 bytes are dropped with a warning instead of being sent.
            if (data.Length > 1000000) { RapBattlePlugin.Log.LogWarning("Multiplayer: a message was too big to send (" + data.Length + " bytes)."); return; }
            // Anything over 1100 bytes goes reliable even when unreliable was asked for.
            SteamNetworking.SendP2PPacket(Sid(to), data, data.Length, Channel, reliable || data.Length > 1100 ? P2PSend.Reliable : P2PSend.Unreliable);
        }

        // Sent to everyone here with the mod who's in this level.
        internal static void Broadcast(byte[] data, bool reliable)
        {
            if (!RapBattlePlugin.Multiplayer.Value) return;
            // Goes only to mod peers whose last hello reported the same level as ours.
            foreach (Peer p in peers.Values) if (p.HasMod && p.Scene == scene) Send(p.Id, data, reliable);
        }

        /// <summary>
        /// Same filter as Broadcast: how many peers would receive our battle.
        /// </summary>
        internal static int Watchers { get { int n = 0; foreach (Peer p in peers.Values) if (p.HasMod && p.Scene == scene) n++; return n; } }

        // ---------- receiving ----------

        static void Receive()
        {
            // Reads at most 400 packets per tick; the rest stay queued for later ticks.
            for (int i = 0; i < 400; i++)
            {
                if (!SteamNetworking.IsP2PPacketAvailable(Channel)) return;
                P2Packet? packet = SteamNetworking.ReadP2PPacket(Channel);
                if (packet == null) return;
                // A malformed payload throws from BinaryReader or NetIO.Count. It is caught per
                // packet so the following packets are still read, and it is logged only through
                // Verbose.
                try { Handle(packet.Value.SteamId.Value, packet.Value.Data); }
                catch (Exception e) { RapBattlePlugin.Verbose("Multiplayer: a bad message from " + packet.Value.SteamId.Value + ": " + e.Message); }
            }
        }

        static void Handle(ulong from, byte[] data)
        {
            // Four bytes is the header; anything shorter or without the markers is ignored.
            if (data == null || data.Length < 4 || data[0] != M0 || data[1] != M1) return;
            bool known = peers.TryGetValue(from, out Peer p);
            if (!known)
            {
                // An unknown sender must pass Allowed and then gets a nameless Peer.
                if (!Allowed(from)) return;
                p = Touch(from, null);
                if (p == null) return;
            }
            // Updated even on a protocol mismatch, which also keeps Maintain from greeting that
            // peer while they keep talking.
            p.LastHeard = Time.unscaledTime;
            if (data[2] != Proto)
            {
                if (!p.WarnedVersion) { p.WarnedVersion = true; RapBattlePlugin.Log.LogWarning("Multiplayer: " + (p.Name.Length > 0 ? p.Name : "a player") + " has a different FUNKIN' IS FUEL version; update both of you to watch each other's battles."); }
                return;
            }
            var type = (Msg)data[3];
            // Reads only the payload after the 4-byte header.
            var r = new BinaryReader(new MemoryStream(data, 4, data.Length - 4, false));
            if (type == Msg.Hello || type == Msg.HelloAck)
            {
                p.Version = r.ReadString();
                string pScene = r.ReadString();
                string pName = r.ReadString();
                if (pName.Length > 0) p.Name = pName;
                if (!p.HasMod) RapBattlePlugin.Log.LogInfo("Multiplayer: " + p.Name + " has FUNKIN' IS FUEL " + p.Version + ".");
                // Example: a HelloAck from a known mod peer in an unchanged scene is not fresh, so
                // our state is not resent; a Hello is always fresh.
                bool fresh = !p.HasMod || pScene != p.Scene || type == Msg.Hello;   // a hello asks for a welcome back
                p.HasMod = true;
                // When the peer changes level, a battle of theirs recorded for another level is
                // discarded.
                if (pScene != p.Scene) { p.Scene = pScene; if (Battles.TryGetValue(from, out RemoteBattle ob) && ob.Scene != pScene) { ob.Gone = true; Battles.Remove(from); } }
                // Replying with HelloAck rather than Hello keeps two peers from bouncing hellos
                // forever.
                if (type == Msg.Hello) SendHello(from, true);
                // They just arrived (or noticed us): if we're fighting, hand them the setup and the song.
                if (fresh && pScene == scene && RapBattle.Active != null && !RapBattle.Active.IsRemote) RapBattle.Active.SendStateTo(from);
                return;
            }

            // Everything else is from a peer with the mod.
            p.HasMod = true;
            // Start creates or replaces the sender's battle.
            if (type == Msg.Start)
            {
                RemoteBattle b = RemoteBattle.ReadStart(r, from, p.Name);
                // A battle in another level is ignored entirely.
                if (b.Scene != scene) return;
                if (Battles.TryGetValue(from, out RemoteBattle old))
                {
                    // Same id means the same battle: only its timeout is refreshed and the
                    // already-received song and score are kept.
                    if (old.Id == b.Id) { old.LastHeard = Time.unscaledTime; return; }   // a re-send of the same battle
                    old.Gone = true;
                }
                Battles[from] = b;
                RapBattlePlugin.Log.LogInfo("Multiplayer: " + b.PlayerName + " started a rap battle vs " + b.EnemyName + ".");
                return;
            }
            // Every other message begins with the battle id. For example, a Sync with id 5 after a
            // Start with id 6 is ignored.
            int id = r.ReadInt32();
            if (!Battles.TryGetValue(from, out RemoteBattle battle) || battle.Id != id) return;
            battle.LastHeard = Time.unscaledTime;
            battle.Read(type, r);
            // End with result 0 removes the battle at once; any other result keeps it and stamps
            // EndedAt.
            if (type == Msg.End && battle.Result == 0) Battles.Remove(from);
            else if (type == Msg.End) battle.EndedAt = Time.unscaledTime;
        }

        // ---------- the rest ----------

        internal static string Status()
        {
            // Checks run in order: option off, error shutdown, Steam missing, then the peer
            // summary.
            if (!RapBattlePlugin.Multiplayer.Value) return "Off.";
            if (broken) return "Turned off after errors (see the log). Restart the game to try again.";
            bool steam = false;
            try { steam = SteamClient.IsValid; } catch (Exception) { }
            if (!steam) return "Steam isn't running, so there's no multiplayer.";
            int n = 0, withMod = 0, here = 0;
            // here counts only mod peers in our level, the same set Broadcast reaches.
            foreach (Peer p in peers.Values) { n++; if (p.HasMod) { withMod++; if (p.Scene == scene) here++; } }
            // No lobby and no peers means there is nobody to find, so instructions are returned
            // instead of a summary.
            if (lobbies.Count == 0 && n == 0)
                return "Not in a multiplayer game. Join one with your multiplayer mod (it needs a Steam lobby)" + (RapBattlePlugin.MultiplayerFriends.Value ? ", or play the same level as a Steam friend." : ".");
            string names = "";
            foreach (Peer p in peers.Values) if (p.HasMod) names += (names.Length > 0 ? ", " : "") + (p.Name.Length > 0 ? p.Name : "?") + (p.Scene == scene ? "" : " (another level)");
            return n + " other player" + (n == 1 ? "" : "s") + ", " + withMod + " with FUNKIN' IS FUEL" + (names.Length > 0 ? ": " + names : "") + ". " +
                (here > 0 ? here + " will watch your battles live." : "Nobody in this level has it yet.");
        }
    }

    // ---------- one battle we're watching ----------

    // What the other player has sent for the battle they're running: the setup, the song once, and the score
    // and song position as it goes.
    internal class RemoteBattle
    {
        /// <summary>
        /// SteamId of the sender, the Battles key in Net.
        /// </summary>
        public ulong From;
        /// <summary>
        /// Every later message for this battle must carry this id or Handle ignores it.
        /// </summary>
        public int Id;
        public string Scene = "";
        public string PlayerName = "";
        public string EnemyName = "ENEMY";
        public string EnemyKey = "";
        /// <summary>
        /// -1 until ReadStart fills it.
        /// </summary>
        public int EnemyType = -1;
        public bool Boss;
        public float BossIntensity;
        public Vector3 EnemyPos;
        public Quaternion EnemyRot = Quaternion.identity;
        public Vector3 PlayerPos;
        public StageLayout Layout;
        public string V1Poses = "", EnemyPoses = "";

        // The song (sent once they're in the fight).
        public bool HasSong;
        public string SongKey = "", SongId = "", Variation = "", Source = "";
        public string SongName = "", Artist = "", Difficulty = "";
        public float ChartScroll = 1f, ScrollBase = 1f;
        public List<float> BpmTimes = new List<float>(), Bpms = new List<float>();
        /// <summary>
        /// Filled once by ReadSong; Read ignores later Song messages.
        /// </summary>
        public readonly List<NoteData> Notes = new List<NoteData>();
        public readonly List<EventData> Events = new List<EventData>();
        public readonly List<Attack> Attacks = new List<Attack>();
        public float SongLength, LastNoteTime;
        public int PlayerNoteCount;

        // The score, as last sent.
        public bool Synced;
        public bool Paused;
        public int Phase;
        /// <summary>
        /// songPos is in milliseconds, as SongPos shows; songPosAt is our own unscaled time when it
        /// arrived.
        /// </summary>
        float songPos, songPosAt;
        public float Health = 1f, Score;
        public int Combo, MaxCombo, Misses, AccCount;
        /// <summary>
        /// Indexed by rating 0 to 3, filled by ReadSync.
        /// </summary>
        public readonly int[] Judged = new int[4];
        public float AccSum;
        public int HeldMask;
        /// <summary>
        /// Starts at the lowest int, so the first Sync is accepted unless its sequence number is
        /// exactly that value.
        /// </summary>
        int lastSeq = Int32.MinValue;

        // Per-note reactions we can't just copy from the state (delivered as they happen).
        public readonly Queue<RemoteNote> NoteEvents = new Queue<RemoteNote>();
        /// <summary>
        /// Capped at 5000 entries in Read; extra attack events are dropped.
        /// </summary>
        public readonly Queue<RemoteAttack> AttackEvents = new Queue<RemoteAttack>();

        public float LastHeard;
        public bool Gone, Watched;
        /// <summary>
        /// Stays -1 unless End arrives with a non-zero result.
        /// </summary>
        public float EndedAt = -1;
        /// <summary>
        /// -1 until End arrives; WatchIfAny skips any battle with a result.
        /// </summary>
        public int Result = -1;

        // Where their song is, interpolated since the last message.
        public float SongPos => (Phase >= 1 && Phase <= 3 && !Paused) ? songPos + (Time.unscaledTime - songPosAt) * 1000f : songPos;
        public string Who => PlayerName.Length > 0 ? PlayerName : "Another player";

        /// <summary>
        /// Fields are read in exactly the order the sender wrote them; no field names or lengths
        /// travel.
        /// </summary>
        internal static RemoteBattle ReadStart(BinaryReader r, ulong from, string name)
        {
            return new RemoteBattle
            {
                From = from, PlayerName = name ?? "", LastHeard = Time.unscaledTime,
                Id = r.ReadInt32(), Scene = r.ReadString(), EnemyType = r.ReadInt32(), EnemyName = r.ReadString(), EnemyKey = r.ReadString(),
                Boss = r.ReadBoolean(), BossIntensity = r.ReadSingle(), EnemyPos = NetIO.ReadVector(r), EnemyRot = NetIO.ReadQuaternion(r), PlayerPos = NetIO.ReadVector(r),
                Layout = StageLayout.Read(r), V1Poses = r.ReadString(), EnemyPoses = r.ReadString(),
            };
        }

        internal void Read(Net.Msg type, BinaryReader r)
        {
            switch (type)
            {
                case Net.Msg.Song:
                    // A second Song is skipped without being read, which is harmless because each
                    // packet has its own reader.
                    if (HasSong) break;        // already have it; ignore
                    ReadSong(r);
                    break;
                case Net.Msg.Sync:
                    ReadSync(r);
                    break;
                case Net.Msg.Note:
                {
                    // Kind, Index, Rating, then Combo, in this fixed order.
                    var note = new RemoteNote { Kind = r.ReadByte(), Index = r.ReadInt32(), Rating = r.ReadByte(), Combo = r.ReadInt32() };
                    // Capped at 50000 entries; extra note events are dropped.
                    if (NoteEvents.Count < 50000) NoteEvents.Enqueue(note);
                    break;
                }
                case Net.Msg.Attack:
                {
                    var a = new RemoteAttack { Index = r.ReadInt32() };
                    byte f = r.ReadByte();
                    // Bit 0 is success, bit 1 is parried.
                    a.Success = (f & 1) != 0; a.Parried = (f & 2) != 0;
                    if (AttackEvents.Count < 5000) AttackEvents.Enqueue(a);
                    break;
                }
                case Net.Msg.End:
                    // Any byte 0 to 255; Handle removes the battle at once for 0.
                    Result = r.ReadByte();
                    break;
            }
        }

        /// <summary>
        /// HasSong is set only after every read succeeds, so a payload that throws partway never
        /// marks the song as received.
        /// </summary>
        void ReadSong(BinaryReader r)
        {
            SongKey = r.ReadString(); SongId = r.ReadString(); Variation = r.ReadString(); Source = r.ReadString();
            SongName = r.ReadString(); Artist = r.ReadString(); Difficulty = r.ReadString();
            ChartScroll = r.ReadSingle(); ScrollBase = r.ReadSingle(); SongLength = r.ReadSingle(); LastNoteTime = r.ReadSingle();
            PlayerNoteCount = r.ReadInt32();
            BpmTimes = NetIO.ReadFloats(r); Bpms = NetIO.ReadFloats(r);
            // Counts above 200000 throw through NetIO.Count, and Receive catches the error.
            int nc = NetIO.Count(r, 200000);
            for (int i = 0; i < nc; i++)
            {
                var n = new NoteData();
                // The lane is clamped to 0 to 3, so a bad value lands on an edge lane instead of
                // going out of range.
                n.Time = r.ReadSingle(); n.Length = r.ReadSingle(); n.Lane = Mathf.Clamp(r.ReadByte(), 0, 3);
                byte f = r.ReadByte();
                // Bit 0 marks a player note, bit 1 a note to avoid.
                n.Player = (f & 1) != 0; n.Avoid = (f & 2) != 0;
                n.Kind = r.ReadString();
                Notes.Add(n);
            }
            int ec = NetIO.Count(r, 200000);
            for (int i = 0; i < ec; i++)
            {
                // The event value arrives as JSON text and is parsed by NetIO.ParseJson.
                Events.Add(new EventData { Time = r.ReadSingle(), Name = r.ReadString(), Value = NetIO.ParseJson(r.ReadString()) });
            }
            int ac = NetIO.Count(r, 100000);
            for (int i = 0; i < ac; i++)
            {
                var a = new Attack { Warn = r.ReadSingle(), HitAt = r.ReadSingle() };
                byte f = r.ReadByte();
                // Bit 0 is parry, bit 1 is combo.
                a.Parry = (f & 1) != 0; a.Combo = (f & 2) != 0;
                Attacks.Add(a);
            }
            HasSong = true;
        }

        void ReadSync(BinaryReader r)
        {
            int seq = r.ReadInt32();
            // Example: after seq 12, a late seq 11 or a repeated 12 is ignored and the newer state
            // stays.
            if (seq <= lastSeq) return;     // sent twice, arrived late
            lastSeq = seq;
            Phase = r.ReadByte();
            songPos = r.ReadSingle(); songPosAt = Time.unscaledTime;
            Paused = r.ReadBoolean();
            Health = r.ReadSingle();
            Score = r.ReadSingle();
            Combo = r.ReadInt32(); MaxCombo = r.ReadInt32(); Misses = r.ReadInt32();
            // Four rating counts, matching the size of Judged.
            for (int rating = 0; rating < 4; rating++) Judged[rating] = r.ReadInt32();
            AccSum = r.ReadSingle(); AccCount = r.ReadInt32();
            HeldMask = r.ReadByte();
            Synced = true;
        }
    }
}
