// Stand-in for the game's RoundDirector (one level's round): haul and goal, extraction points, token boxes found.
using System.Collections.Generic;
using UnityEngine;

public partial class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int currentHaul, haulGoal, extractionPoints, extractionPointsCompleted;
    public bool extractionPointActive, allExtractionPointsCompleted;
    public List<GameObject> extractionPointList = new List<GameObject>();
    public List<CosmeticWorldObject> cosmeticWorldObjects = new List<CosmeticWorldObject>();
    public List<SemiFunc.Rarity> cosmeticWorldObjectsExtracted = new List<SemiFunc.Rarity>();
    void Awake() => instance = this;
    public void CosmeticWorldObjectExtracted(SemiFunc.Rarity _rarity) => cosmeticWorldObjectsExtracted.Add(_rarity);
    public void ExtractionPointsUnlock() { foreach (var go in extractionPointList) { var ep = go ? go.GetComponent<ExtractionPoint>() : null; if (ep) ep.isLocked = false; } }
    public void ExtractionCompletedAllCheck()
    {
        int n = 0;
        foreach (var go in extractionPointList)
        {
            var ep = go ? go.GetComponent<ExtractionPoint>() : null;
            if (ep && (ep.currentState == ExtractionPoint.State.Complete || ep.currentState == ExtractionPoint.State.Extracting)) n++;
        }
        extractionPointsCompleted = n;
        allExtractionPointsCompleted = n >= extractionPoints && extractionPoints > 0;
    }
}
