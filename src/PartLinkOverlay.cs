/*
 * Draws, during the building phase only, each enabled remote link of the current contraption's
 * parts as a stretched quad, with a square marker at the link's far end. Update calls UpdateLinks,
 * which clears the overlay outside building and otherwise decides whether Rebuild runs. Rebuild
 * places pooled quads through ShowQuad, counting how many it used, and HideFrom then deactivates
 * the rest. The quad parent, the quads and both materials are created lazily on first need and
 * then kept for reuse.
 */
using System.Collections.Generic;
using UnityEngine;

// Draws a line between every pair of remote-linked parts while construction is
// running, with a marker at the linked part.
//
// Lines are pooled quads on a child of the ConstructionUI root at z = -0.42.
//
// Rebuild runs on contraption changes and every quarter second; otherwise the update
// is a structure-version compare and no allocation.
public class PartLinkOverlay : MonoBehaviour
{
    /// <summary>
    /// Single instance; Ensure creates a new object only when this is null or the Unity object
    /// behind it has been destroyed.
    /// </summary>
    private static PartLinkOverlay s_instance;

    private const float LinkZ = -0.42f;
    private const float LineThickness = 0.10f;
    private const float MarkerSize = 0.34f;
    private const float RebuildInterval = 0.25f;

    private static readonly Color LineColor = new Color(0.35f, 0.95f, 0.85f, 0.85f);
    private static readonly Color MarkerColor = new Color(0.55f, 1.00f, 0.90f, 0.95f);

    private readonly List<GameObject> m_lines = new List<GameObject>();
    private readonly List<GameObject> m_markers = new List<GameObject>();

    private Transform m_parent;
    private Material m_lineMaterial;
    private Material m_markerMaterial;

    /// <summary>
    /// A value of -1 never matches a real version, so the first building frame always rebuilds;
    /// Clear resets it for the same reason.
    /// </summary>
    private int m_lastStructureVersion = -1;
    private int m_lastPartCount = -1;
    /// <summary>
    /// Number of pool entries placed in the current rebuild; entries from this index on get hidden.
    /// </summary>
    private int m_usedLines;
    private int m_usedMarkers;
    private float m_nextRebuildTime;

    public static void Ensure()
    {
        // Equals(null) also catches a reference whose Unity object has already been destroyed.
        if (s_instance != null && !s_instance.Equals(null))
            return;

        var go = new GameObject("PartLinkOverlay");
        if (Application.isPlaying)
            DontDestroyOnLoad(go);
        s_instance = go.AddComponent<PartLinkOverlay>();
    }

    void OnDestroy()
    {
        if (s_instance == this)
            s_instance = null;
    }

    void Update()
    {
        // Any exception from UpdateLinks is caught and dropped for that frame.
        try { UpdateLinks(); }
        catch (System.Exception) { }
    }

    private void UpdateLinks()
    {
        if (WPFMonoBehaviour.levelManager == null || !WPFMonoBehaviour.levelManager ||
            WPFMonoBehaviour.levelManager.gameState != LevelManager.GameState.Building)
        {
            Clear();
            return;
        }

        Contraption contraption = WPFMonoBehaviour.levelManager.ContraptionProto;
        if (contraption == null || !contraption)
        {
            Clear();
            return;
        }

        // Example: after a rebuild at unscaled time 3.0, the next timed rebuild is at 3.25; frames
        // in between skip Rebuild unless the version or part count changes.
        if (contraption.StructureVersion != m_lastStructureVersion ||
            contraption.Parts.Count != m_lastPartCount ||
            Time.unscaledTime >= m_nextRebuildTime)
        {
            m_lastStructureVersion = contraption.StructureVersion;
            m_lastPartCount = contraption.Parts.Count;
            m_nextRebuildTime = Time.unscaledTime + RebuildInterval;
            Rebuild(contraption);
        }
    }

    private void Rebuild(Contraption contraption)
    {
        if (!EnsureBuilt())
            return;

        m_usedLines = 0;
        m_usedMarkers = 0;

        List<BasePart> parts = contraption.Parts;
        for (var i = 0; i < parts.Count; i++)
        {
            BasePart part = parts[i];
            // Parts that cannot have remote links, or have no override with links enabled, add no
            // quads.
            if (part == null || part.Equals(null) || !PartPhysicsOverride.IsRemoteLinkAvailable(part))
                continue;

            PartPhysicsOverride physicsOverride = PartPhysicsOverride.Find(part);
            if (physicsOverride == null || !physicsOverride.RemoteLinkEnabled)
                continue;

            // Called on the override before GetRemoteLink reads this part's links.
            physicsOverride.EnsureResolved(contraption);
            Vector2 center = PartCenter(part);

            int max = PartPhysicsOverride.GetRemoteLinkMax(part);
            for (var j = 0; j < max; j++)
            {
                BasePart other = physicsOverride.GetRemoteLink(j);
                if (other == null || other.Equals(null))
                    continue;

                Vector2 otherCenter = PartCenter(other);
                // Example: center (0,0) and other (3,4) give a midpoint of (1.5,2), an angle of
                // about 53.13 degrees and an x scale of 5.
                Vector2 delta = otherCenter - center;
                float length = delta.magnitude;

                ShowQuad(m_lines, ref m_usedLines, (center + otherCenter) * 0.5f,
                    Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg,
                    new Vector2(Mathf.Max(length, 0.05f), LineThickness), LinkZ, GetLineMaterial());
                ShowQuad(m_markers, ref m_usedMarkers, otherCenter, 0f,
                    new Vector2(MarkerSize, MarkerSize), LinkZ - 0.02f, GetMarkerMaterial());
            }
        }

        // Pool entries this rebuild did not use stay in the pool but are deactivated.
        HideFrom(m_lines, m_usedLines);
        HideFrom(m_markers, m_usedMarkers);
    }

    private void Clear()
    {
        // Pooled objects are kept for reuse, only hidden.
        m_usedLines = 0;
        m_usedMarkers = 0;
        HideFrom(m_lines, 0);
        HideFrom(m_markers, 0);
        m_lastStructureVersion = -1;
        m_lastPartCount = -1;
    }

    // Part origin measured in the ConstructionUI root's space, which the quads live in.
    private static Vector2 PartCenter(BasePart part)
    {
        ConstructionUI ui = WPFMonoBehaviour.levelManager.ConstructionUI;
        Vector3 d = part.transform.position - ui.transform.position;
        return new Vector2(d.x, d.y);
    }

    private bool EnsureBuilt()
    {
        // Unity's == also treats a destroyed parent as null, so a new parent is created in that
        // case.
        if (m_parent != null)
            return true;

        ConstructionUI ui = WPFMonoBehaviour.levelManager.ConstructionUI;
        if (ui == null)
            return false;

        GameObject go = new GameObject("PartLinkOverlayQuads");
        go.transform.SetParent(ui.transform, false);
        go.transform.localPosition = Vector3.zero;
        m_parent = go.transform;
        return true;
    }

    private void ShowQuad(List<GameObject> pool, ref int used, Vector2 center,
        float angleDeg, Vector2 size, float z, Material material)
    {
        // A pool slot whose object was destroyed is replaced in place, keeping indices aligned
        // with the used count.
        GameObject go = used < pool.Count ? pool[used] : null;
        if (go == null)
        {
            go = CreateQuad();
            if (go == null)
                return;
            if (used < pool.Count)
                pool[used] = go;
            else
                pool.Add(go);
        }

        Transform t = go.transform;
        t.localPosition = new Vector3(center.x, center.y, z);
        t.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, angleDeg);
        t.localScale = new Vector3(size.x, size.y, 1f);

        MeshRenderer mr = go.GetComponent<MeshRenderer>();
        // The material is only reassigned when it differs from the current one.
        if (mr != null && mr.sharedMaterial != material)
            mr.sharedMaterial = material;
        if (!go.activeSelf)
            go.SetActive(true);

        used++;
    }

    private void HideFrom(List<GameObject> pool, int count)
    {
        for (var a = count; a < pool.Count; a++)
            if (pool[a] != null && pool[a].activeSelf)
                pool[a].SetActive(false);
    }

    private GameObject CreateQuad()
    {
        if (!EnsureBuilt())
            return null;

        // The shared mesh is used when available; otherwise a built-in quad primitive is made and
        // its collider removed.
        Mesh mesh = HintButtonPopup.GetSharedQuadMesh();
        GameObject go;

        if (mesh == null)
        {
            go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(go.GetComponent<Collider>());
            go.name = "Link";
        }
        else
        {
            go = new GameObject("Link");
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
        }

        go.transform.SetParent(m_parent, false);

        MeshRenderer mr = go.GetComponent<MeshRenderer>();
        if (mr != null)
        {
            // Sorting layer and order set how these renderers draw relative to other sprites.
            mr.sortingLayerName = "Popup";
            mr.sortingOrder = -4;
        }

        // New quads start inactive; ShowQuad activates them once positioned.
        go.SetActive(false);
        return go;
    }

    private Material GetLineMaterial()
    {
        if (m_lineMaterial == null)
            m_lineMaterial = CreateMaterial(LineColor);
        return m_lineMaterial;
    }

    private Material GetMarkerMaterial()
    {
        if (m_markerMaterial == null)
            m_markerMaterial = CreateMaterial(MarkerColor);
        return m_markerMaterial;
    }

    private static Material CreateMaterial(Color color)
    {
        // If the named shader cannot be loaded, the built-in Sprites/Default shader is used.
        Shader shader = INUnity.LoadShader("Unlit_ColorTransparent");
        if (shader == null)
            shader = Shader.Find("Sprites/Default");
        return new Material(shader) { color = color };
    }
}
