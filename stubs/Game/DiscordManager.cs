// Stand-in for the game's DiscordManager: the rich-presence party it advertises (cleared by the plug-in).
using UnityEngine;

public partial class DiscordManager : MonoBehaviour
{
    public static DiscordManager instance;
    object activityParty = "party";
    void Awake() => instance = this;
}
