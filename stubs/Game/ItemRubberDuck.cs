// Stand-in for the game's ItemRubberDuck: Quack counts its quacks.
using UnityEngine;

public partial class ItemRubberDuck : MonoBehaviour
{
    public int quacks;
    public void Quack() => quacks++;
}
