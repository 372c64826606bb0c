// Stand-in for the game's PlayerDeathHead (the head a dead player leaves behind): grabbable, revives its player.
using UnityEngine;

public partial class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public bool inExtractionPoint, triggered;
    public void Revive() { if (playerAvatar) playerAvatar.Revive(false); }
}
