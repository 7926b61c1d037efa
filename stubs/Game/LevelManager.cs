// Stand-in for the game's LevelManager: the level's state, its construction screen and its
// contraption. Running clones the built contraption into a running one, as the game does; going
// back to building drops the clone.
using UnityEngine;

public class LevelManager : WPFMonoBehaviour
{
    public enum GameState { Undefined, Building, Running, PreviewWhileRunning }

    /// <summary>Grid cells where parts may be placed.</summary>
    public int m_gridXmin = -10, m_gridXmax = 10, m_gridYmin = -10, m_gridYmax = 10;

    public ConstructionUI ConstructionUI { get; set; }
    public Contraption ContraptionProto { get; set; }
    public Contraption ContraptionRunning { get; private set; }
    public GameState gameState { get; private set; } = GameState.Building;

    private void Awake()
    {
        s_levelManager = this;
    }

    private void OnDestroy()
    {
        if (s_levelManager == this) s_levelManager = null;
    }

    public bool CanPlacePartAtGridCell(int x, int y)
        => x >= m_gridXmin && x <= m_gridXmax && y >= m_gridYmin && y <= m_gridYmax;

    public void SetGameState(GameState state)
    {
        if (state == gameState) return;
        if (state == GameState.Running && gameState == GameState.Building) StartRunning();
        else if (state == GameState.Building) StopRunning();
        gameState = state;
    }

    private void StartRunning()
    {
        ConstructionUI.gameObject.SetActive(false);
        Contraption running = Instantiate(ContraptionProto);
        running.name = "ContraptionRunning";
        ContraptionProto.gameObject.SetActive(false);
        ContraptionRunning = running;
        running.StartRunning();
    }

    private void StopRunning()
    {
        if (ContraptionRunning != null) DestroyImmediate(ContraptionRunning.gameObject);
        ContraptionRunning = null;
        ContraptionProto.gameObject.SetActive(true);
        ConstructionUI.gameObject.SetActive(true);
    }
}
