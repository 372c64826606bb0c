// Stand-in for the game's MetaManager (colours and cosmetics kept across runs): plain lists, Save writes them with ES3.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class MetaManager : MonoBehaviour
{
    /// <summary>
    /// Token and unlock changes save at once; Save writes only tokens, as ints, and unlocks, and
    /// nothing here loads them.
    /// </summary>
    public static MetaManager instance;
    public List<Color> colors = new List<Color>();
    public List<Color> colorsUIOrder = new List<Color>();
    public int[] colorsEquipped = new int[0];
    public List<string> cosmeticAssets = new List<string>();
    public List<SemiFunc.Rarity> cosmeticTokens = new List<SemiFunc.Rarity>();
    public List<string> cosmeticUnlocks = new List<string>();
    void Awake() => instance = this;
    public void CosmeticTokenAdd(SemiFunc.Rarity _rarity) { cosmeticTokens.Add(_rarity); Save(); }
    public void CosmeticTokenRemove() { if (cosmeticTokens.Count > 0) cosmeticTokens.RemoveAt(cosmeticTokens.Count - 1); Save(); }
    public void CosmeticUnlockAll() { cosmeticUnlocks = cosmeticAssets.ToList(); Save(); }
    public void Save()
    {
        var s = new ES3Settings(Application.persistentDataPath + "/meta.es3", ES3.EncryptionType.None, "");
        ES3.Save("cosmeticTokens", cosmeticTokens.Select(r => (int)r).ToList(), s);
        ES3.Save("cosmeticUnlocks", cosmeticUnlocks, s);
    }
}
