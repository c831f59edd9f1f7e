// Stand-in for Facepunch.Steamworks (Steam's client API). Off unless STEAM_STANDIN_DIR (a folder the players on this
// machine share), STEAM_STANDIN_ID and STEAM_STANDIN_NAME are set. On, each player is registered in that folder, a
// lobby is a folder of its members, and each P2P packet is a file in its recipient's inbox. Everyone registered
// there is a Steam friend playing the game. Host hooks: SteamClient.RunCallbacks() (each frame, as the game does) and
// SteamMatchmaking.JoinLobby(id) (as a multiplayer mod does).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public override string ToString() => Value.ToString();
    }

    public enum P2PSend { Unreliable = 0, Reliable = 2 }

    public static class SteamClient
    {
        static string registered;
        internal static string Dir => Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR") ?? "";
        public static bool IsValid
        {
            get
            {
                bool on = Dir.Length > 0 && SteamId.Value != 0 && Name.Length > 0;
                if (on && registered != Dir) Register();
                return on;
            }
        }
        public static SteamId SteamId => new SteamId { Value = ulong.TryParse(Environment.GetEnvironmentVariable("STEAM_STANDIN_ID"), out ulong id) ? id : 0UL };
        public static string Name => Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME") ?? "";

        internal static string PlayerFile(ulong id) => Path.Combine(Dir, "players", id.ToString());
        internal static string Inbox(ulong id) => Path.Combine(Dir, "inbox", id.ToString());
        internal static string NameOf(ulong id) => File.Exists(PlayerFile(id)) ? File.ReadAllText(PlayerFile(id)) : "";

        // Signs in: this player is listed in the folder; signing out (the process ending) leaves every lobby.
        static void Register()
        {
            registered = Dir;
            ulong me = SteamId.Value;
            Directory.CreateDirectory(Inbox(me));
            Directory.CreateDirectory(Path.GetDirectoryName(PlayerFile(me)));
            File.WriteAllText(PlayerFile(me), Name);
            string[] mine = { PlayerFile(me), Path.Combine(Dir, "lobbies") };
            AppDomain.CurrentDomain.ProcessExit += (_, __) =>
            {
                try
                {
                    foreach (ulong lobby in SteamMatchmaking.joined) File.Delete(Path.Combine(mine[1], lobby.ToString(), me.ToString()));
                    File.Delete(mine[0]);
                }
                catch (IOException) { }   // the folder is gone already
            };
        }

        // Host hook: Steam's callbacks, run once a frame. Lobby members who came or went, and players whose packets
        // wait for a session to be accepted, are reported.
        public static void RunCallbacks()
        {
            if (!IsValid) return;
            SteamMatchmaking.Poll();
            SteamNetworking.Poll();
        }
    }

    public static class SteamNetworking
    {
        static long sequence;
        static readonly HashSet<ulong> accepted = new HashSet<ulong>(), requested = new HashSet<ulong>();
        public static event Action<SteamId> OnP2PSessionRequest;

        // A file <time>-<sequence>-<sender>-<channel>.pkt in the recipient's inbox, written whole before it shows.
        public static bool SendP2PPacket(SteamId steamid, byte[] data, int length = -1, int nChannel = 0, P2PSend sendType = P2PSend.Reliable)
        {
            string inbox = SteamClient.Inbox(steamid.Value);
            if (!Directory.Exists(inbox)) return false;
            accepted.Add(steamid.Value);
            string name = DateTime.UtcNow.Ticks.ToString("D20") + "-" + (++sequence).ToString("D8") + "-" + SteamClient.SteamId.Value + "-" + nChannel;
            string tmp = Path.Combine(inbox, name + ".tmp");
            using (var f = File.Create(tmp)) f.Write(data, 0, length < 0 ? data.Length : length);
            File.Move(tmp, Path.Combine(inbox, name + ".pkt"));
            return true;
        }

        static IEnumerable<(string file, ulong from)> Waiting(int channel)
        {
            string inbox = SteamClient.Inbox(SteamClient.SteamId.Value);
            if (!Directory.Exists(inbox)) yield break;
            foreach (string file in Directory.GetFiles(inbox, "*-" + channel + ".pkt").OrderBy(f => f, StringComparer.Ordinal))
                yield return (file, ulong.Parse(Path.GetFileName(file).Split('-')[2]));
        }

        public static bool IsP2PPacketAvailable(int channel = 0) => Waiting(channel).Any(p => accepted.Contains(p.from));

        public static P2Packet? ReadP2PPacket(int channel = 0)
        {
            foreach (var (file, from) in Waiting(channel))
            {
                if (!accepted.Contains(from)) continue;
                byte[] data = File.ReadAllBytes(file);
                File.Delete(file);
                return new P2Packet { SteamId = new SteamId { Value = from }, Data = data };
            }
            return null;
        }

        public static bool AcceptP2PSessionWithUser(SteamId user) { accepted.Add(user.Value); return true; }

        internal static void Poll()
        {
            foreach (ulong from in Directory.GetFiles(SteamClient.Inbox(SteamClient.SteamId.Value), "*.pkt")
                         .Select(f => ulong.Parse(Path.GetFileName(f).Split('-')[2])).Distinct().ToList())
                if (!accepted.Contains(from) && requested.Add(from)) OnP2PSessionRequest?.Invoke(new SteamId { Value = from });
        }
    }

    public static class SteamMatchmaking
    {
        internal static readonly List<ulong> joined = new List<ulong>();
        static readonly Dictionary<ulong, HashSet<ulong>> seen = new Dictionary<ulong, HashSet<ulong>>();
        public static event Action<Lobby> OnLobbyEntered;
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;
        /// <summary>
        /// Never raised in this stub, as every member who goes is reported through
        /// OnLobbyMemberLeave; Steam raises it for members whose connection drops.
        /// </summary>
        public static event Action<Lobby, Friend> OnLobbyMemberDisconnected;

        // Host hook: enters (or makes) the lobby with this id.
        public static void JoinLobby(ulong id)
        {
            if (!SteamClient.IsValid || joined.Contains(id)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Lobby.MemberFile(id, 0)));
            File.WriteAllText(Lobby.MemberFile(id, SteamClient.SteamId.Value), "");
            joined.Add(id);
            var lobby = new Lobby { Id = new SteamId { Value = id } };
            seen[id] = new HashSet<ulong>(lobby.Members.Select(m => m.Id.Value));
            OnLobbyEntered?.Invoke(lobby);
        }

        internal static void Poll()
        {
            foreach (ulong id in joined)
            {
                var lobby = new Lobby { Id = new SteamId { Value = id } };
                var now = new HashSet<ulong>(lobby.Members.Select(m => m.Id.Value));
                foreach (ulong m in now.Except(seen[id])) OnLobbyMemberJoined?.Invoke(lobby, new Friend(new SteamId { Value = m }));
                foreach (ulong m in seen[id].Except(now)) OnLobbyMemberLeave?.Invoke(lobby, new Friend(new SteamId { Value = m }));
                seen[id] = now;
            }
        }
    }

    public static class SteamFriends
    {
        public static IEnumerable<Friend> GetFriends()
        {
            string players = Path.Combine(SteamClient.Dir, "players");
            if (!Directory.Exists(players)) yield break;
            foreach (string file in Directory.GetFiles(players))
            {
                ulong id = ulong.Parse(Path.GetFileName(file));
                if (id != SteamClient.SteamId.Value) yield return new Friend(new SteamId { Value = id });
            }
        }
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId id) { Id = id; }
        public string Name => SteamClient.NameOf(Id.Value);
        public bool IsFriend => File.Exists(SteamClient.PlayerFile(Id.Value));
        public bool IsPlayingThisGame => IsFriend;
    }
}

namespace Steamworks.Data
{
    public struct P2Packet
    {
        public SteamId SteamId;
        public byte[] Data;
    }

    public struct Lobby
    {
        public SteamId Id { get; internal set; }
        internal static string MemberFile(ulong lobby, ulong member) => Path.Combine(SteamClient.Dir, "lobbies", lobby.ToString(), member.ToString());
        public IEnumerable<Friend> Members
        {
            get
            {
                string dir = Path.GetDirectoryName(MemberFile(Id.Value, 0));
                return Directory.Exists(dir) ? Directory.GetFiles(dir).Select(f => new Friend(new SteamId { Value = ulong.Parse(Path.GetFileName(f)) })).ToList()
                    : new List<Friend>();
            }
        }
        public int MemberCount => Members.Count();
    }
}
