using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Marks each contraption part's grid cell and draws a red line to its offset position, reusing
/// pooled quads under the construction UI.
/// </summary>
public class PartGridOverlay : MonoBehaviour
{
	private const float MarkerZ = -0.5f;

	private const float MarkerScale = 0.26f;

	private const float LineZ = -0.45f;

	private const float LineThickness = 0.09f;

	private const float LineMinLength = 0.02f;

	private const float RebuildInterval = 0.5f;

	private static readonly Color LineColor = new Color(0.95f, 0.16f, 0.16f, 0.9f);

	private static PartGridOverlay s_instance;

	private static Material s_markerMaterial;

	private readonly List<GameObject> m_markers = new List<GameObject>();

	private readonly List<GameObject> m_lines = new List<GameObject>();

	private bool m_visible;

	private int m_lastStructureVersion = -1;

	private int m_lastPartCount = -1;

	private Transform m_parent;

	private int m_usedMarkers;

	private int m_usedLines;

	private Material m_lineMaterial;

	private float m_nextRebuildTime;

	public static bool IsVisible
	{
		get
		{
			if ((Object)s_instance != (Object)null && !s_instance.Equals(null))
			{
				return s_instance.m_visible;
			}
			return false;
		}
	}

	public static PartGridOverlay Ensure()
	{
		if ((Object)s_instance != (Object)null && !s_instance.Equals(null))
		{
			return s_instance;
		}
		GameObject val = new GameObject("PartGridOverlay");
		// DontDestroyOnLoad is only allowed in play mode, so edit-mode instances skip it.
		if (Application.isPlaying)
		{
			Object.DontDestroyOnLoad((Object)val);
		}
		s_instance = val.AddComponent<PartGridOverlay>();
		return s_instance;
	}

	public static void Toggle()
	{
		Ensure().SetVisible(!IsVisible);
	}

	/// <summary>
	/// Clearing the static lets Ensure build a fresh instance afterwards.
	/// </summary>
	private void OnDestroy()
	{
		if ((Object)s_instance == (Object)this)
		{
			s_instance = null;
		}
	}

	public void SetVisible(bool visible)
	{
		m_visible = visible;
		if (visible)
		{
			// Zero is always due, so the next Update rebuilds at once.
			m_nextRebuildTime = 0f;
			return;
		}
		// Pooled quads are hidden rather than destroyed, so showing again reuses them.
		HideFrom(m_markers, 0);
		HideFrom(m_lines, 0);
		m_usedMarkers = 0;
		m_usedLines = 0;
	}

	private void Update()
	{
		if (!m_visible)
		{
			return;
		}
		LevelManager levelManager = WPFMonoBehaviour.levelManager;
		if (!((Object)levelManager == (Object)null) && (bool)(Object)levelManager && levelManager.gameState == LevelManager.GameState.Building)
		{
			Contraption contraptionProto = levelManager.ContraptionProto;
			if (!((Object)contraptionProto == (Object)null) && (bool)(Object)contraptionProto)
			{
				int structureVersion = contraptionProto.StructureVersion;
				int count = contraptionProto.Parts.Count;
				// Rebuilds when the version or part count changes, and at least every 0.5 s of
				// unscaled time, so changes neither value shows still appear, even while paused.
				if (structureVersion != m_lastStructureVersion || count != m_lastPartCount || Time.unscaledTime >= m_nextRebuildTime)
				{
					m_lastStructureVersion = structureVersion;
					m_lastPartCount = count;
					m_nextRebuildTime = Time.unscaledTime + 0.5f;
					Rebuild(contraptionProto);
				}
				return;
			}
		}
		// Reached with no level manager, outside Building, or with no contraption.
		SetVisible(visible: false);
	}

	private void Rebuild(Contraption contraption)
	{
		if (!EnsureParent())
		{
			return;
		}
		// Pool slots are refilled from index 0, and leftovers are hidden after the loop.
		m_usedMarkers = 0;
		m_usedLines = 0;
		List<BasePart> parts = contraption.Parts;
		for (int i = 0; i < parts.Count; i++)
		{
			BasePart val = parts[i];
			if ((Object)val == (Object)null || val.Equals(null))
			{
				continue;
			}
			PartPhysicsOverride val2 = PartPhysicsOverride.Find(val);
			// Parts with RemoteLinkEnabled get neither a marker nor a line.
			if (!((Object)val2 != (Object)null) || !val2.RemoteLinkEnabled)
			{
				ShowQuad(m_markers, ref m_usedMarkers, val.m_coordX, val.m_coordY, -0.5f, 0.26f, GetMarkerMaterial());
				float num = ((Object)val2 != (Object)null) ? val2.OffsetX : 0f;
				float num2 = ((Object)val2 != (Object)null) ? val2.OffsetY : 0f;
				// 0.0004 is 0.02 squared, matching LineMinLength; an offset of (0.01, 0.01) gives
				// 0.0002 and is skipped.
				if (num * num + num2 * num2 >= 0.0004f)
				{
					ShowLine(new Vector2(val.m_coordX, val.m_coordY), new Vector2((float)val.m_coordX + num, (float)val.m_coordY + num2), GetLineMaterial());
				}
			}
		}
		HideFrom(m_markers, m_usedMarkers);
		HideFrom(m_lines, m_usedLines);
	}

	private bool EnsureParent()
	{
		// If ConstructionUI is missing, Rebuild returns early and leaves earlier quads as they
		// were.
		if ((Object)m_parent != (Object)null)
		{
			return true;
		}
		ConstructionUI constructionUI = WPFMonoBehaviour.levelManager.ConstructionUI;
		if ((Object)constructionUI == (Object)null)
		{
			return false;
		}
		GameObject val = new GameObject("PartGridOverlayQuads");
		// Local placement means cell (x, y) sits at local (x, y) under the UI.
		val.transform.SetParent(((Component)constructionUI).transform, false);
		val.transform.localPosition = Vector3.zero;
		m_parent = val.transform;
		return true;
	}

	private void ShowQuad(List<GameObject> pool, ref int used, int x, int y, float z, float scale, Material material)
	{
		// A destroyed slot is replaced in place, so indexes stay aligned with the used count.
		GameObject val = ((used < pool.Count) ? pool[used] : null);
		if ((Object)val == (Object)null)
		{
			val = CreateQuad();
			if ((Object)val == (Object)null)
			{
				// The used count is not advanced when no quad could be made.
				return;
			}
			if (used < pool.Count)
			{
				pool[used] = val;
			}
			else
			{
				pool.Add(val);
			}
		}
		Transform transform = val.transform;
		transform.localPosition = new Vector3((float)x, (float)y, z);
		transform.localRotation = Quaternion.identity;
		transform.localScale = new Vector3(scale, scale, 1f);
		MeshRenderer component = val.GetComponent<MeshRenderer>();
		if ((Object)component != (Object)null && (Object)((Renderer)component).sharedMaterial != (Object)material)
		{
			((Renderer)component).sharedMaterial = material;
		}
		if (!val.activeSelf)
		{
			val.SetActive(true);
		}
		used++;
	}

	private void ShowLine(Vector2 cellCenter, Vector2 partCenter, Material material)
	{
		Vector2 val = partCenter - cellCenter;
		float magnitude = val.magnitude;
		if (!(magnitude < 0.02f))
		{
			// Unit quad stretched to the length, centred on the midpoint and turned by atan2 in
			// degrees. Cell (2,3) with offset (1,1) gives centre (2.5,3.5), 45° and length 1.414.
			ShowQuad(m_lines, ref m_usedLines, (cellCenter + partCenter) * 0.5f, Mathf.Atan2(val.y, val.x) * 57.29578f, new Vector2(magnitude, 0.09f), -0.45f, material);
		}
	}

	private void ShowQuad(List<GameObject> pool, ref int used, Vector2 center, float angleDeg, Vector2 size, float z, Material material)
	{
		GameObject val = ((used < pool.Count) ? pool[used] : null);
		if ((Object)val == (Object)null)
		{
			val = CreateQuad();
			if ((Object)val == (Object)null)
			{
				return;
			}
			if (used < pool.Count)
			{
				pool[used] = val;
			}
			else
			{
				pool.Add(val);
			}
		}
		Transform transform = val.transform;
		transform.localPosition = new Vector3(center.x, center.y, z);
		transform.localRotation = Quaternion.Euler(0f, 0f, angleDeg);
		transform.localScale = new Vector3(size.x, size.y, 1f);
		MeshRenderer component = val.GetComponent<MeshRenderer>();
		if ((Object)component != (Object)null && (Object)((Renderer)component).sharedMaterial != (Object)material)
		{
			((Renderer)component).sharedMaterial = material;
		}
		if (!val.activeSelf)
		{
			val.SetActive(true);
		}
		used++;
	}

	private void HideFrom(List<GameObject> pool, int count)
	{
		for (int i = count; i < pool.Count; i++)
		{
			if ((Object)pool[i] != (Object)null && pool[i].activeSelf)
			{
				pool[i].SetActive(false);
			}
		}
	}

	private GameObject CreateQuad()
	{
		if (!EnsureParent())
		{
			return null;
		}
		Mesh sharedQuadMesh = HintButtonPopup.GetSharedQuadMesh();
		GameObject val;
		if ((Object)sharedQuadMesh == (Object)null)
		{
			val = GameObject.CreatePrimitive(PrimitiveType.Quad);
			// The primitive's collider is removed so overlay quads stay out of physics queries.
			Object.Destroy((Object)val.GetComponent<Collider>());
		}
		else
		{
			val = new GameObject("Cell");
			val.AddComponent<MeshFilter>().sharedMesh = sharedQuadMesh;
			val.AddComponent<MeshRenderer>();
		}
		((Object)val).name = "Cell";
		// The layer and the Popup sorting layer come from the UI, so the UI camera draws the
		// quads.
		val.layer = ((Component)m_parent).gameObject.layer;
		val.transform.SetParent(m_parent, false);
		MeshRenderer component = val.GetComponent<MeshRenderer>();
		if ((Object)component != (Object)null)
		{
			((Renderer)component).sortingLayerName = "Popup";
			((Renderer)component).sortingOrder = -5;
		}
		val.SetActive(false);
		return val;
	}

	private Material GetLineMaterial()
	{
		if ((Object)m_lineMaterial == (Object)null)
		{
			// Falls back to Sprites/Default when the custom shader can't be loaded.
			Shader val = INUnity.LoadShader("Unlit_ColorTransparent");
			if ((Object)val == (Object)null)
			{
				val = Shader.Find("Sprites/Default");
			}
			m_lineMaterial = new Material(val);
			m_lineMaterial.color = LineColor;
		}
		return m_lineMaterial;
	}

	private static Material GetMarkerMaterial()
	{
		if ((Object)s_markerMaterial == (Object)null)
		{
			Shader val = INUnity.LoadShader("Unlit_ColorTransparent");
			if ((Object)val == (Object)null)
			{
				val = Shader.Find("Sprites/Default");
			}
			s_markerMaterial = new Material(val);
			s_markerMaterial.color = new Color(0.95f, 0.97f, 1f, 0.85f);
		}
		return s_markerMaterial;
	}
}
