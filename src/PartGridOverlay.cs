/*
 * Draws a debug overlay while the level is in the building state. Each part gets a light square
 * marker at its grid cell, and a red bar runs from that cell to the cell plus the part's physics
 * offset when that offset is long enough. Ensure creates one persistent instance, and Toggle flips
 * its visibility. Update rebuilds when the contraption's structure version or part count changes,
 * and otherwise every half second. Quads come from two pools reused by index: each rebuild resets
 * the used counters, activates quads in order, then deactivates the rest.
 */
using System.Collections.Generic;
using UnityEngine;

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

	/// <summary>
	/// Set only through SetVisible; Update clears it whenever the level leaves the building state,
	/// so the overlay must be toggled on again afterwards.
	/// </summary>
	private bool m_visible;

	/// <summary>
	/// Starting at -1 forces a rebuild on the first visible Update, since a real version or count
	/// differs.
	/// </summary>
	private int m_lastStructureVersion = -1;

	private int m_lastPartCount = -1;

	private Transform m_parent;

	/// <summary>
	/// Counts of pooled quads placed by the current rebuild; every slot below them is active and in
	/// use.
	/// </summary>
	private int m_usedMarkers;

	private int m_usedLines;

	private Material m_lineMaterial;

	private float m_nextRebuildTime;

	public static bool IsVisible
	{
		get
		{
			if (s_instance != null && !s_instance.Equals(null))
			{
				return s_instance.m_visible;
			}
			return false;
		}
	}

	public static PartGridOverlay Ensure()
	{
		if (s_instance != null && !s_instance.Equals(null))
		{
			return s_instance;
		}
		GameObject overlayObject = new GameObject("PartGridOverlay");
		if (Application.isPlaying)
		{
			Object.DontDestroyOnLoad(overlayObject);
		}
		s_instance = overlayObject.AddComponent<PartGridOverlay>();
		return s_instance;
	}

	public static void Toggle()
	{
		// Ensure runs before IsVisible is read, so the first call creates a hidden instance and
		// then shows it.
		Ensure().SetVisible(!IsVisible);
	}

	private void OnDestroy()
	{
		if (s_instance == this)
		{
			s_instance = null;
		}
	}

	public void SetVisible(bool visible)
	{
		m_visible = visible;
		if (visible)
		{
			// Zeroing the timer makes the next Update rebuild at once, even if the version and
			// part count have not changed.
			m_nextRebuildTime = 0f;
			return;
		}
		// Hidden quads stay in the pools for reuse rather than being destroyed.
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
		if (!(levelManager == null) && (bool)levelManager && levelManager.gameState == LevelManager.GameState.Building)
		{
			Contraption contraptionProto = levelManager.ContraptionProto;
			if (!(contraptionProto == null) && (bool)contraptionProto)
			{
				int structureVersion = contraptionProto.StructureVersion;
				int count = contraptionProto.Parts.Count;
				// Even with no structural change, a rebuild happens every 0.5 s of unscaled time.
				// For example, a rebuild at t=3.0 sets the next one for t=3.5, so offsets that
				// change without a version bump are still refreshed.
				if (structureVersion != m_lastStructureVersion || count != m_lastPartCount || Time.unscaledTime >= m_nextRebuildTime)
				{
					m_lastStructureVersion = structureVersion;
					m_lastPartCount = count;
					m_nextRebuildTime = Time.unscaledTime + RebuildInterval;
					Rebuild(contraptionProto);
				}
				return;
			}
		}
		SetVisible(visible: false);
	}

	private void Rebuild(Contraption contraption)
	{
		// The timestamps were already advanced in Update, so a missing construction UI delays the
		// retry until the next change or half-second tick.
		if (!EnsureParent())
		{
			return;
		}
		m_usedMarkers = 0;
		m_usedLines = 0;
		List<BasePart> parts = contraption.Parts;
		for (int i = 0; i < parts.Count; i++)
		{
			BasePart part = parts[i];
			if (part == null || part.Equals(null))
			{
				continue;
			}
			PartPhysicsOverride physicsOverride = PartPhysicsOverride.Find(part);
			// Parts whose override has remote link enabled get neither a marker nor a line. Parts
			// with no override get a marker with a zero offset, so no line.
			if (!(physicsOverride != null) || !physicsOverride.RemoteLinkEnabled)
			{
				ShowQuad(m_markers, ref m_usedMarkers, part.m_coordX, part.m_coordY, MarkerZ, MarkerScale, GetMarkerMaterial());
				float offsetX = (physicsOverride != null) ? physicsOverride.OffsetX : 0f;
				float offsetY = (physicsOverride != null) ? physicsOverride.OffsetY : 0f;
				// Squared lengths avoid a square root. An offset of (0.01, 0.01) gives 0.0002,
				// below 0.0004, so no line is drawn.
				if (offsetX * offsetX + offsetY * offsetY >= LineMinLength * LineMinLength)
				{
					ShowLine(new Vector2(part.m_coordX, part.m_coordY), new Vector2(part.m_coordX + offsetX, part.m_coordY + offsetY), GetLineMaterial());
				}
			}
		}
		// Slots past the used count hold quads left over from an earlier rebuild with more parts.
		HideFrom(m_markers, m_usedMarkers);
		HideFrom(m_lines, m_usedLines);
	}

	private bool EnsureParent()
	{
		if (m_parent != null)
		{
			return true;
		}
		ConstructionUI constructionUI = WPFMonoBehaviour.levelManager.ConstructionUI;
		// m_parent stays null here, so every later call tries again until the construction UI
		// exists.
		if (constructionUI == null)
		{
			return false;
		}
		GameObject quadParent = new GameObject("PartGridOverlayQuads");
		quadParent.transform.SetParent(constructionUI.transform, false);
		quadParent.transform.localPosition = Vector3.zero;
		m_parent = quadParent.transform;
		return true;
	}

	/// <summary>
	/// Places an axis-aligned square marker at integer cell coordinates. A destroyed pooled quad is
	/// replaced in its slot. If creation fails, the counter does not advance.
	/// </summary>
	private void ShowQuad(List<GameObject> pool, ref int used, int x, int y, float z, float scale, Material material)
	{
		GameObject quad = ((used < pool.Count) ? pool[used] : null);
		if (quad == null)
		{
			quad = CreateQuad();
			if (quad == null)
			{
				return;
			}
			if (used < pool.Count)
			{
				pool[used] = quad;
			}
			else
			{
				pool.Add(quad);
			}
		}
		Transform quadTransform = quad.transform;
		quadTransform.localPosition = new Vector3(x, y, z);
		quadTransform.localRotation = Quaternion.identity;
		quadTransform.localScale = new Vector3(scale, scale, 1f);
		MeshRenderer meshRenderer = quad.GetComponent<MeshRenderer>();
		// The material is assigned only when it differs, so repeated rebuilds leave renderers
		// untouched.
		if (meshRenderer != null && meshRenderer.sharedMaterial != material)
		{
			meshRenderer.sharedMaterial = material;
		}
		if (!quad.activeSelf)
		{
			quad.SetActive(true);
		}
		used++;
	}

	/// <summary>
	/// The bar is a unit quad centred at the midpoint, rotated to the offset's angle (57.29578
	/// converts radians to degrees), and stretched to the offset's length. An offset of (0, 1)
	/// gives 90°, length 1, thickness 0.09.
	/// </summary>
	private void ShowLine(Vector2 cellCenter, Vector2 partCenter, Material material)
	{
		Vector2 offset = partCenter - cellCenter;
		float magnitude = offset.magnitude;
		if (!(magnitude < LineMinLength))
		{
			ShowQuad(m_lines, ref m_usedLines, (cellCenter + partCenter) * 0.5f, Mathf.Atan2(offset.y, offset.x) * 57.29578f, new Vector2(magnitude, LineThickness), LineZ, material);
		}
	}

	/// <summary>
	/// This overload is the rotated-rectangle counterpart of the marker overload, placing a quad at
	/// any centre, angle and size.
	/// </summary>
	private void ShowQuad(List<GameObject> pool, ref int used, Vector2 center, float angleDeg, Vector2 size, float z, Material material)
	{
		GameObject quad = ((used < pool.Count) ? pool[used] : null);
		if (quad == null)
		{
			quad = CreateQuad();
			if (quad == null)
			{
				return;
			}
			if (used < pool.Count)
			{
				pool[used] = quad;
			}
			else
			{
				pool.Add(quad);
			}
		}
		Transform quadTransform = quad.transform;
		quadTransform.localPosition = new Vector3(center.x, center.y, z);
		quadTransform.localRotation = Quaternion.Euler(0f, 0f, angleDeg);
		quadTransform.localScale = new Vector3(size.x, size.y, 1f);
		MeshRenderer meshRenderer = quad.GetComponent<MeshRenderer>();
		if (meshRenderer != null && meshRenderer.sharedMaterial != material)
		{
			meshRenderer.sharedMaterial = material;
		}
		if (!quad.activeSelf)
		{
			quad.SetActive(true);
		}
		used++;
	}

	private void HideFrom(List<GameObject> pool, int count)
	{
		for (int i = count; i < pool.Count; i++)
		{
			if (pool[i] != null && pool[i].activeSelf)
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
		GameObject quad;
		// If no shared mesh is available, a built-in quad primitive is used instead, with its
		// collider removed so only the mesh and renderer remain.
		if (sharedQuadMesh == null)
		{
			quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
			Object.Destroy(quad.GetComponent<Collider>());
		}
		else
		{
			quad = new GameObject("Cell");
			quad.AddComponent<MeshFilter>().sharedMesh = sharedQuadMesh;
			quad.AddComponent<MeshRenderer>();
		}
		quad.name = "Cell";
		// The quad takes the parent's layer and draws on the Popup sorting layer at order -5. It
		// starts inactive, so only ShowQuad turns it on.
		quad.layer = m_parent.gameObject.layer;
		quad.transform.SetParent(m_parent, false);
		MeshRenderer meshRenderer = quad.GetComponent<MeshRenderer>();
		if (meshRenderer != null)
		{
			meshRenderer.sortingLayerName = "Popup";
			meshRenderer.sortingOrder = -5;
		}
		quad.SetActive(false);
		return quad;
	}

	private Material GetLineMaterial()
	{
		// Each instance keeps its own line material, while the marker material is static and
		// shared. Both fall back to the Sprites/Default shader when the custom shader fails to
		// load.
		if (m_lineMaterial == null)
		{
			Shader shader = INUnity.LoadShader("Unlit_ColorTransparent");
			if (shader == null)
			{
				shader = Shader.Find("Sprites/Default");
			}
			m_lineMaterial = new Material(shader);
			m_lineMaterial.color = LineColor;
		}
		return m_lineMaterial;
	}

	private static Material GetMarkerMaterial()
	{
		if (s_markerMaterial == null)
		{
			Shader shader = INUnity.LoadShader("Unlit_ColorTransparent");
			if (shader == null)
			{
				shader = Shader.Find("Sprites/Default");
			}
			s_markerMaterial = new Material(shader);
			s_markerMaterial.color = new Color(0.95f, 0.97f, 1f, 0.85f);
		}
		return s_markerMaterial;
	}
}
