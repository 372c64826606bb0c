// Stand-in for the game's ChatManager: whether the chat box is open.
using UnityEngine;

public partial class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public bool chatActive;
    void Awake() => instance = this;
}
