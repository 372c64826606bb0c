// Stand-in for the game's PrefabRef (a prefab named by resource path): the path, and the prefab loaded through Resources.
using UnityEngine;

[System.Serializable]
public partial class PrefabRef
{
    public string PrefabName = "", ResourcePath = "";
    GameObject prefab;
    public GameObject Prefab => prefab ? prefab : prefab = IsValid() ? Resources.Load<GameObject>(ResourcePath) : null;
    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);
}
