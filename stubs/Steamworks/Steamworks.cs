// Stand-in for Steamworks (Facepunch.Steamworks shape): the local user from a setting (env STANDIN_STEAMID, STANDIN_STEAMNAME), lobbies as plain values.
using System;
using StandIn;

namespace Steamworks
{
    public partial struct SteamId
    {
        public ulong Value;
        public bool IsValid => Value != 0;
        public static implicit operator SteamId(ulong v) => new SteamId { Value = v };
        public static implicit operator ulong(SteamId s) => s.Value;
        public override string ToString() => Value.ToString();
    }

    public partial struct Friend
    {
        public SteamId Id;
        public Friend(SteamId steamid) { Id = steamid; }
    }

    public static partial class SteamClient
    {
        public static bool IsValid { get; set; } = true;
        public static SteamId SteamId { get; set; } = ulong.TryParse(Environment.GetEnvironmentVariable("STANDIN_STEAMID"), out var v) ? v : 76561190000000101UL;
        public static string Name { get; set; } = Environment.GetEnvironmentVariable("STANDIN_STEAMNAME") ?? "Host";
    }
}

namespace Steamworks.Data
{
    // Copies of one lobby share its owner, as handles to the same Steam lobby do.
    public partial struct Lobby
    {
        sealed class Data { public Friend Owner; }
        Data _d;
        public Lobby(SteamId id) { Id = id; _d = new Data(); }
        public SteamId Id;
        public Friend Owner { get => _d?.Owner ?? default; set { if (_d != null) { _d.Owner = value; Net.Out($"steam lobby {Id} owner -> {value.Id}"); } } }
        public bool IsOwnedBy(SteamId k) => Owner.Id.Value == k.Value;
        public void Leave() => Net.Out($"steam lobby {Id} left");
        public void SetJoinable(bool b) => Net.Out($"steam lobby {Id} joinable={b}");
    }
}
