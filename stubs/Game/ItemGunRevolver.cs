// Stand-in for the game's revolver part of a gun: its own state, Idle when ready.
using UnityEngine;

public partial class ItemGunRevolver : MonoBehaviour
{
    public enum State { Idle, Reloading }
    public State currentState;
}
