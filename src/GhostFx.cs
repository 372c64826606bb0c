using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace HostToolkit
{
    /// <summary>
    /// Ghost movement: the avatar’s body colliders + the player controller’s colliders
    /// move onto layer 2, whose collisions are switched off except for Default,
    /// StaticGrabObject and RoomVolume — the body passes through doors/props while
    /// walls keep blocking. Visibility is untouched. Restoration happens on toggle-off
    /// or the avatar being destroyed.
    /// </summary>
    internal static class GhostFx
    {
        private const int Layer = 2;
        private sealed class St
        {
            public PlayerAvatar Av;
            public readonly List<KeyValuePair<Collider, int>> Saved = new List<KeyValuePair<Collider, int>>();
        }
        private static readonly Dictionary<int, St> Map = new Dictionary<int, St>();
        // Keep worlds walls blocking: the matrix disables everything, so grab back
        // Default(0), StaticGrabObject and RoomVolume.
        private static readonly int KeepDefault = 0;
        private static readonly int KeepStatic = LayerMask.NameToLayer("StaticGrabObject");
        private static readonly int KeepRoom = LayerMask.NameToLayer("RoomVolume");
        private static bool _matrix;

        internal static void Tick()
        {
            var mine = PlayerAvatar.instance;
            Want(mine, Self.Ghost && Self.Active && mine != null && !mine.deadSet && PlayerController.instance);
            if (Net.InRoom && PhotonNetwork.IsMasterClient)
                foreach (var a in Admin.Players())
                {
                    if (a == null || a.isLocal) continue;
                    var m = Sync.RemoteOf(a);
                    // A remote player is ghosted only on the master client, only while their
                    // synced Ghost flag is set, and only if their role is CoOwner or higher.
                    Want(a, m != null && m.Ghost && Net.RoleOf(Net.SidOf(a)) >= Role.CoOwner && !a.deadSet);
                }
            List<int> gone = null;
            foreach (var kv in Map)
            {
                if (kv.Value.Av) continue;
                if (gone == null) gone = new List<int>();
                gone.Add(kv.Key);
            }
            // Destroyed avatars are collected first and removed after the loop, because removing
            // from Map while enumerating it throws. Their surviving colliders still get their
            // layers back.
            if (gone != null) foreach (var id in gone) { RestoreSt(Map[id]); Map.Remove(id); }
            var want = Map.Count > 0;
            // The collision matrix is global, so it is switched only on a change: on while any
            // avatar is ghosted, off once the map empties, instead of 32 IgnoreLayerCollision
            // calls every tick.
            if (want != _matrix) { _matrix = want; SetMatrix(want); }
        }

        private static void Want(PlayerAvatar a, bool on)
        {
            if (a == null) return;
            int id = a.GetInstanceID();
            if (on)
            {
                // Re-saving an avatar that is already ghosted would find every collider on layer
                // 2, save nothing, and overwrite the entry, so the original layers would be lost.
                if (Map.ContainsKey(id)) return;
                var st = new St { Av = a };
                try
                {
                    foreach (var c in a.GetComponentsInChildren<Collider>(true)) Save(st, c);
                    PlayerController pc = a.isLocal ? PlayerController.instance : ControllerOf(a);
                    if (pc) foreach (var c in pc.GetComponentsInChildren<Collider>(true)) Save(st, c);
                }
                catch { }
                Map[id] = st;
            }
            else if (Map.TryGetValue(id, out var s)) { RestoreSt(s); Map.Remove(id); }
        }

        private static PlayerController ControllerOf(PlayerAvatar a)
        {
            try
            {
                foreach (var pc in UnityEngine.Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None))
                    if (pc && pc.playerAvatarScript == a) return pc;
            }
            catch { }
            return null;
        }

        private static void Save(St st, Collider c)
        {
            // Layer-2 colliders are skipped so layer 2 is never recorded as an original layer, and
            // a collider reached through both the avatar and the controller is saved once.
            if (!c || c.gameObject.layer == Layer) return;
            st.Saved.Add(new KeyValuePair<Collider, int>(c, c.gameObject.layer));
            c.gameObject.layer = Layer;
        }

        private static void RestoreSt(St st)
        {
            foreach (var kv in st.Saved)
                if (kv.Key) kv.Key.gameObject.layer = kv.Value;
            st.Saved.Clear();
        }

        private static void SetMatrix(bool ghost)
        {
            for (int i = 0; i < 32; i++)
            {
                // NameToLayer returns -1 for an unknown layer name, which no index matches, so
                // only Default is kept then.
                bool keep = i == KeepDefault || i == KeepStatic || i == KeepRoom;
                Physics.IgnoreLayerCollision(Layer, i, ghost && !keep);
            }
        }

        /// <summary>Puts every saved collider back on its layer and clears the collision overrides.</summary>
        internal static void Restore()
        {
            foreach (var st in Map.Values) RestoreSt(st);
            Map.Clear();
            _matrix = false;
            try { SetMatrix(false); } catch { }
        }
    }
}
