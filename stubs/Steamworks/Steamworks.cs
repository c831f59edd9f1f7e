// Stand-in for Facepunch.Steamworks (Steam's client API): off unless STEAM_STANDIN_DIR, STEAM_STANDIN_ID and
// STEAM_STANDIN_NAME are set.
using System;
using System.Collections.Generic;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public static implicit operator ulong(SteamId id) => id.Value;
        public static implicit operator SteamId(ulong v) => new SteamId { Value = v };
        public override string ToString() => Value.ToString();
    }

    public enum P2PSend { Unreliable = 0, UnreliableNoDelay = 1, Reliable = 2, ReliableWithBuffering = 3 }

    public static class SteamClient
    {
        public static bool IsValid => Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR") is string d && d.Length > 0
            && ulong.TryParse(Environment.GetEnvironmentVariable("STEAM_STANDIN_ID"), out _)
            && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME"));
        public static SteamId SteamId => ulong.TryParse(Environment.GetEnvironmentVariable("STEAM_STANDIN_ID"), out ulong id) ? id : 0UL;
        public static string Name => Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME") ?? "";
    }

    public static class SteamNetworking
    {
        public static event Action<SteamId> OnP2PSessionRequest;
        public static bool SendP2PPacket(SteamId steamid, byte[] data, int length = -1, int nChannel = 0, P2PSend sendType = P2PSend.Reliable) => false;
        public static bool IsP2PPacketAvailable(int channel = 0) => false;
        public static P2Packet? ReadP2PPacket(int channel = 0) => null;
        public static bool AcceptP2PSessionWithUser(SteamId user) => true;
    }

    public static class SteamMatchmaking
    {
        public static event Action<Lobby> OnLobbyEntered;
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;
        public static event Action<Lobby, Friend> OnLobbyMemberDisconnected;
    }

    public static class SteamFriends
    {
        public static IEnumerable<Friend> GetFriends() { yield break; }
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId id) { Id = id; }
        public string Name => "";
        public bool IsFriend => false;
        public bool IsPlayingThisGame => false;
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
        public int MemberCount => 0;
        public IEnumerable<Friend> Members { get { yield break; } }
    }
}
