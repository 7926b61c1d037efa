// Stand-in for the game's LevelManager: the level's state, its construction screen and its
// contraption. Running clones the built contraption into a running one, as the game does; going
// back to building drops the clone. A tap on a running part reaches it; the level's contraption
// is saved to and loaded from its file under the player's contraptions folder.
using System.IO;
using UnityEngine;

public class LevelManager : WPFMonoBehaviour
{
    public enum GameState { Undefined, Building, Running, PreviewWhileRunning }

    /// <summary>Grid cells where parts may be placed.</summary>
    public int m_gridXmin = -10, m_gridXmax = 10, m_gridYmin = -10, m_gridYmax = 10;
    public string m_levelName = "Sandbox";

    public ConstructionUI ConstructionUI { get; set; }
    public Contraption ContraptionProto { get; set; }
    public Contraption ContraptionRunning { get; private set; }
    public GameState gameState { get; private set; } = GameState.Building;

    /// <summary>The level's contraption save.</summary>
    public string ContraptionPath => Path.Combine(Application.persistentDataPath, "contraptions", m_levelName);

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

    /// <summary>While running, a press that lands on a part's cell (not on the GUI) touches the part.</summary>
    private void Update()
    {
        GuiManager.Pointer pointer = GuiManager.GetPointer();
        if (gameState != GameState.Running || ContraptionRunning == null || !pointer.down || pointer.onWidget || mainCamera == null) return;
        Vector3 world = ScreenToZ0(pointer.position);
        BasePart touched = null;
        float nearest = 0.5f;
        foreach (BasePart part in ContraptionRunning.Parts)
        {
            if (part == null) continue;
            Vector3 d = part.transform.position - world;
            float distance = Mathf.Max(Mathf.Abs(d.x), Mathf.Abs(d.y));
            if (distance <= nearest) { touched = part; nearest = distance; }
        }
        if (touched != null) touched.ProcessTouch();
    }

    /// <summary>Writes a saved contraption to the level's file.</summary>
    public void WriteContraption(ContraptionDataset dataset) => dataset.Write(ContraptionPath);

    /// <summary>
    /// The load button: the built contraption is replaced by the saved one, each part placed at its
    /// cell and layer and handed its saved unit (the mod's overrides) through PartPhysicsOverride.BindUnit.
    /// </summary>
    public bool LoadContraption()
    {
        if (!File.Exists(ContraptionPath) || gameState != GameState.Building) return false;
        ContraptionDataset dataset = ContraptionDataset.Read(ContraptionPath);
        Contraption contraption = ContraptionProto;
        foreach (BasePart part in contraption.Parts.ToArray())
        {
            contraption.RemovePart(part);
            if (part != null) DestroyImmediate(part.gameObject);
        }
        foreach (ConstructionUI.PartDesc desc in ConstructionUI.PartDescriptors) desc.useCount = 0;
        int activeLayer = contraption.ActiveLayer;
        foreach (ContraptionDataset.ContraptionDatasetUnit unit in dataset.ContraptionDatasetList)
        {
            var type = (BasePart.PartType)unit.partType;
            contraption.ActiveLayer = unit.layer;
            BasePart part = ConstructionUI.SetPartAt(unit.x, unit.y, gameData.GetCustomPart(type, unit.customPartIndex), false);
            if (part == null) continue;
            part.SetRotation(unit.rotation);
            part.SetFlipped(unit.flipped);
            PartPhysicsOverride.BindUnit(part, unit);
            ConstructionUI.PartDesc desc = ConstructionUI.FindPartDesc(type);
            if (desc != null) desc.useCount++;
        }
        contraption.ActiveLayer = activeLayer;
        return true;
    }
}
