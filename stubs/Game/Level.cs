// Stand-in for the game's Level asset: a level's name, story name and the valuable presets it spawns from.
using System.Collections.Generic;
using UnityEngine;

public partial class Level : ScriptableObject
{
    public string NarrativeName = "";
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}
