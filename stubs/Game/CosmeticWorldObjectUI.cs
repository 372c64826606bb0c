// Stand-in for the game's CosmeticWorldObjectUI: the list of token rarities shown as collected.
using System.Collections.Generic;
using UnityEngine;

public partial class CosmeticWorldObjectUI : MonoBehaviour
{
    public static CosmeticWorldObjectUI instance;
    public readonly List<SemiFunc.Rarity> shown = new List<SemiFunc.Rarity>();
    void Awake() => instance = this;
    public void Add(SemiFunc.Rarity _rarity) => shown.Add(_rarity);
}
