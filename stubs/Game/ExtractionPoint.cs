// Stand-in for the game's ExtractionPoint: a point with a state; activating it (OnClick) locks the other points.
using UnityEngine;

public partial class ExtractionPoint : MonoBehaviour
{
    public enum State { None, Idle, Active, Extracting, Complete }
    public State currentState = State.Idle;
    public bool isLocked;
    public GameObject extractionArea;
    public void OnClick()
    {
        var rd = RoundDirector.instance;
        if (isLocked || currentState != State.Idle || rd && rd.extractionPointActive) return;
        StateSet(State.Active);
        if (!rd) return;
        rd.extractionPointActive = true;
        foreach (var go in rd.extractionPointList)
        {
            var ep = go ? go.GetComponent<ExtractionPoint>() : null;
            if (ep && ep != this) ep.isLocked = true;
        }
    }
    void StateSet(State _state) => currentState = _state;
}
