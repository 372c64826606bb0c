// Stand-in for the game's ValuableDirector (what valuables and token boxes a level may spawn): the token box setups.
using System.Collections.Generic;
using UnityEngine;

public partial class ValuableDirector : MonoBehaviour
{
    public partial class CosmeticWorldObjectSetup { public PrefabRef prefab; public SemiFunc.Rarity rarity; }
    public static ValuableDirector instance;
    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();
    void Awake() => instance = this;
}
