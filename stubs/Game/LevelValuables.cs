// Stand-in for the game's valuable preset of a level: valuable prefabs by size class.
using System.Collections.Generic;
using UnityEngine;

public partial class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>(), small = new List<PrefabRef>(), medium = new List<PrefabRef>(), big = new List<PrefabRef>(),
        wide = new List<PrefabRef>(), tall = new List<PrefabRef>(), veryTall = new List<PrefabRef>();
}
