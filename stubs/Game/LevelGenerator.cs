// Stand-in for the game's LevelGenerator: whether the level (and its navigation mesh) is built, and the truck's level point; the level's ambient light, set every frame as the game's level lighting does.
using UnityEngine;

public partial class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated, NavMeshReady;
    public LevelPoint LevelPathTruck;
    public Color ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);
    void Awake() => Instance = this;
    void Update() => RenderSettings.ambientLight = ambientLight;
}
