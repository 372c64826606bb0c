// Stand-in for the game's Platforms.PlatformManager (the store platform login): the active platform gives the user id and an auth ticket.
using UnityEngine;

namespace Platforms
{
    public partial class PlatformManager : MonoBehaviour
    {
        public static PlatformManager instance;
        SteamPlatform activePlatform = new SteamPlatform();
        void Awake() => instance = this;
        public bool IsInitialised() => activePlatform != null;
        public void CancelAuthTicket() => activePlatform.ticket = null;
    }

    public partial class SteamPlatform
    {
        internal string ticket;
        public string GetPlatformUserId() => Steamworks.SteamClient.SteamId.ToString();
        public string GetAuthTicket() => ticket ??= System.Guid.NewGuid().ToString("N");
    }
}
