/*
 * Keeps per-part overrides for mass, gravity, drag, size, stretch, power, suction, reflected
 * members, position, rotation, layer, wheel size, frame shape and remote links, and writes them
 * onto the part's transform, rigidbody and behaviour components. Loading goes through Bind or
 * BindUnit, which decode the member string, set the numeric fields and call Apply. Saving goes
 * through AddPartTo or CopyToUnit, which read the fields back and call EncodeMembers.
 * CaptureDefault records the game's own values once, before any override is written, so that Apply
 * and ResetAll can scale from them or restore them. Static state shared by every instance rebuilds
 * collision-ignore pairs at most once per contraption per frame and re-enables only the pairs it
 * disabled itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// 按零件覆盖的物理参数，挂在零件本体的 GameObject 上。
///
/// 覆盖质量、重力、阻力、尺寸、动力、吸力、零件成员值、偏移 / 旋转 / 图层、
/// 远程链接与框架形状；这些值随零件的存档数据（<see cref="EncodeMembers"/> /
/// <see cref="DecodeMembers"/>）一起读写。
/// </summary>
public class PartPhysicsOverride : MonoBehaviour
{
    /// <summary>
    /// Every "unset" sentinel is -1, and each Has* property tests for a value of zero or more, so
    /// any negative value read from save data also counts as not overridden.
    /// </summary>
    public const float UnsetMass = -1f;
    public const int Unset = -1;
    public const float UnsetFloat = -1f;
    public const float DefaultDrag = 0.2f;
    public const float MassMin = 0.01f;
    public const float SizeMin = 0.05f;
    public const float PowerMin = 0.05f;
    public const float SuctionMin = 0f;

    /// <summary>
    /// 数值输入的上限，实际上等于不设上限。
    /// </summary>
    public const float NoCapLimit = 1e9f;

    /// <summary>零件缩放写入后触发。</summary>
    public static Action<BasePart> ScaleApplied;

    #region 本地偏移

    /// <summary>
    /// 水平方向（列）偏移量，单位是栅格单元。
    /// 正数向右，负数向左。
    /// </summary>
    [SerializeField]
    private float m_offsetX;

    /// <summary>
    /// 垂直方向（行）偏移量，单位是栅格单元。
    /// 正数向上，负数向下。
    /// </summary>
    [SerializeField]
    private float m_offsetY;

    /// <summary>
    /// 绕 Z 轴的额外旋转角度，单位是度。
    /// 叠加在游戏设定的方向之上。
    /// </summary>
    [SerializeField]
    private float m_rotZ;

    /// <summary>
    /// 零件所在的图层编号。
    /// 每一层对应一个确定的 Z 值，由 SetLayer 换算并直接写入零件的本地坐标。
    /// </summary>
    [SerializeField]
    private int m_layer;

    /// <summary>
    /// 远程模式：零件不占用装配台的网格格子，逻辑坐标仍是 m_coordX/m_coordY。
    /// </summary>
    [SerializeField]
    private bool m_remoteLink;

    /// <summary>
    /// 框架形状：0=方形，1=三角形，2=半圆。
    /// </summary>
    [SerializeField]
    private int m_frameShape;
    /// <summary>
    /// Parallel to m_remoteLinkSlots, index for index. A null entry is a placeholder for a saved
    /// cell where no part was found yet. Neither list is serialized: both are rebuilt from
    /// m_remoteLinkCells by ResolveRemoteLinks.
    /// </summary>
    [NonSerialized]
    private List<BasePart> m_remoteLinkParts;
    /// <summary>
    /// The grid cell of each link as (x, y, layer). The z component carries the layer index, not a
    /// depth.
    /// </summary>
    [NonSerialized]
    private List<UnityEngine.Vector3Int> m_remoteLinkSlots;
    /// <summary>
    /// False until the saved cell string has been parsed against a live contraption. While it is
    /// false, moves are applied to the string directly and AddRemoteLink refuses to write, so
    /// unread links are not lost.
    /// </summary>
    [NonSerialized]
    private bool m_remoteLinksResolved;

    /// <summary>远程链接开关键（0 / 1）。</summary>
    public const string ReservedRemoteLink = "@remoteLink";

    /// <summary>合并开关键，默认开启，只在关闭时写入。</summary>
    public const string ReservedDockMerge = "@dockMerge";

    /// <summary>
    /// 框架形状覆盖键：0=方形（默认）、1=三角形、2=半圆。由
    /// <see cref="SetFrameShape"/> 写入，随零件覆盖数据存档。
    /// </summary>
    public const string ReservedFrameShape = "@shape";

    /// <summary>远程链接零件槽；保存为 x:y:layer|x:y:layer。</summary>
    public const string ReservedRemoteCells = "@remoteCells";

    /// <summary>框架形状：默认方形。</summary>
    public const int FrameShapeSquare = 0;

    /// <summary>框架形状：三角形。</summary>
    public const int FrameShapeTriangle = 1;

    /// <summary>框架形状：半圆。</summary>
    public const int FrameShapeSemicircle = 2;

    /// <summary>
    /// The highest valid shape index. SetFrameShape wraps into 0..FrameShapeMax and DecodeMembers
    /// clamps into that range.
    /// </summary>
    public const int FrameShapeMax = 2;

    /// <summary>
    /// 形状被设置后触发。
    /// </summary>
    public static Action<BasePart> ShapeApplied;

    /// <summary>
    /// 图层编号的上限（下限为其相反数）。
    /// </summary>
    public const int LayerMax = 50;

    /// <summary>
    /// 相邻两层之间的 Z 间距。
    /// </summary>
    public const float LayerStep = 0.01f;

    /// <summary>
    /// Display format with at most three decimals and no trailing zeros, so 1.5 shows as "1.5" and
    /// 2 as "2". It is always used with the invariant culture.
    /// </summary>
    private const string OffsetFormat = "0.###";
    #endregion

    /// <summary>
    /// Each *Captured flag is serialized, so a game default is recorded only the first time
    /// CaptureDefault sees the part. Later calls keep the first value even after an override has
    /// changed the live field.
    /// </summary>
    [SerializeField]
    private bool m_defaultCaptured;
    [SerializeField]
    private float m_defaultMass;
    [SerializeField]
    private bool m_rigidbodyCaptured;
    [SerializeField]
    private bool m_scaleCaptured;
    [SerializeField]
    private bool m_forceCaptured;
    [SerializeField]
    private float m_defaultForce;
    [SerializeField]
    private bool m_stickinessCaptured;
    [SerializeField]
    private float m_defaultStickiness;
    [SerializeField]
    private bool m_propellerForceCaptured;
    [SerializeField]
    private float m_defaultPropellerForce;
    [SerializeField]
    private bool m_springCaptured;
    [SerializeField]
    private float m_defaultSpringStiffness;
    [SerializeField]
    private float m_defaultSpringDamping;
    [SerializeField]
    private bool m_magnetCaptured;
    [SerializeField]
    private float m_defaultMagnetRadius;
    [SerializeField]
    private float m_defaultMagnetSpeedMin;
    [SerializeField]
    private float m_defaultMagnetSpeedMax;
    private FanPropeller m_propeller;
    private Spring m_spring;
    private SuperMagnet m_magnet;
    /// <summary>
    /// Lazy dictionary view of m_memberPaths and m_memberValues, built by EnsureMemberOverrides.
    /// Every change must be written back with FlushMemberOverrides, because Unity serializes only
    /// the lists.
    /// </summary>
    private Dictionary<string, string> m_memberOverrides;
    /// <summary>
    /// Value of each discovered member before any override was applied. ResetMemberOverrides writes
    /// these back, and SetMemberValue drops an override whose value equals its baseline.
    /// </summary>
    private Dictionary<string, string> m_memberBase;

    public const string ReservedOffsetX = "@offX";
    public const string ReservedOffsetY = "@offY";
    public const string ReservedRotZ = "@rotZ";
    public const string ReservedStretchX = "@stretchX";
    public const string ReservedStretchY = "@stretchY";
    public const string ReservedLayer = "@layer";
    public const string ReservedWheelScale = "@wheelScale";

    /// <summary>
    /// Recomputed on every CaptureDefault. It decides whether the power multiplier is reported
    /// through GetSpringScale (parts with a Spring) or through GetPowerScale (all others).
    /// </summary>
    private bool m_powerScaleIsSpring;
    private BasePart m_part;
    private Contraption m_subscribedContraption;
    /// <summary>
    /// Set when the component is enabled or when the contraption reports changed connected
    /// components. Update then rebuilds the ignore pairs on its next frame.
    /// </summary>
    private bool m_collisionIgnoresDirty;
    private Contraption m_lastSeenContraption;
    /// <summary>
    /// Count of pooled entries and lists handed out in the current rebuild.
    /// BuildPartColliderEntries resets both to zero, so the pools are reused instead of
    /// reallocated.
    /// </summary>
    private static int s_usedEntries;
    private static int s_usedComponentLists;
    /// <summary>
    /// While either flag is true, edits are not reported to HintPartMemory. Bind raises the first
    /// flag around its Apply so that loading a save does not count as an edit.
    /// </summary>
    internal static bool s_suppressTransformMemory;
    internal static bool s_suppressGestureMemory;
    /// <summary>
    /// These flags stay true once a position or rotation has been written. Setting an offset or
    /// rotation back to zero then still rewrites the transform instead of leaving the old value in
    /// place.
    /// </summary>
    private bool m_placementApplied;
    private bool m_rotationApplied;
    /// <summary>
    /// Counts rotation writes made while the contraption is running. RuntimeRotationWriteBlocked
    /// only reads this counter.
    /// </summary>
    private static int s_runtimeRotationWrites;
    /// <summary>
    /// Sphere and capsule colliders with their original radius, height and center, captured once on
    /// the first transform apply. Null means not captured yet.
    /// </summary>
    private List<NonUniformColliderInfo> m_nonUniformColliders;
    private static Mesh s_unitSphereMesh;
    private const int EllipseSegments = 24;
    private const int EllipseRings = 12;
    /// <summary>
    /// Inertia tensor, rotation and mass last written by ApplyInertiaCompensation. A NaN mass means
    /// no compensation is cached, so the next call recomputes.
    /// </summary>
    private Vector3 m_compensatedInertia;

    [SerializeField]
    private float m_massOverride = UnsetMass;
    [SerializeField]
    private int m_gravityOverride = Unset;
    [SerializeField]
    private int m_dragOverride = Unset;
    [SerializeField]
    private float m_sizeOverride = UnsetFloat;
    [SerializeField]
    private float m_powerOverride = UnsetFloat;
    [SerializeField]
    private float m_suctionOverride = UnsetFloat;
    [SerializeField]
    private float m_stretchX = 1f;
    [SerializeField]
    private float m_stretchY = 1f;
    /// <summary>
    /// A negative value means the off-road wheel follows the global INFeature.OffRoadWheelScale
    /// setting. See WheelScale.
    /// </summary>
    [SerializeField]
    private float m_wheelScale = UnsetFloat;
    [SerializeField]
    private bool m_dockMerge = true;
    [SerializeField]
    private string m_remoteLinkCells = string.Empty;
    /// <summary>
    /// The rotation the game itself gave the part. The extra Z rotation is always composed onto
    /// this value and never onto the current transform rotation, so repeated applies do not add up.
    /// </summary>
    private Quaternion m_gameOrientation = Quaternion.identity;
    [SerializeField]
    private bool m_defaultUseGravity = true;
    [SerializeField]
    private float m_defaultDrag = DefaultDrag;
    [SerializeField]
    private Vector3 m_defaultScale = Vector3.one;
    /// <summary>
    /// Two serialized lists of equal length, indexed together. If their lengths differ,
    /// EnsureMemberOverrides reads only the shorter length.
    /// </summary>
    [SerializeField]
    private List<string> m_memberPaths = new List<string>();
    [SerializeField]
    private List<string> m_memberValues = new List<string>();
    /// <summary>
    /// Starts at -1, and the component sentinel at -2. Update compares against these, so the first
    /// frame always counts as a change and rebuilds.
    /// </summary>
    private int m_lastSeenPartCount = -1;
    private int m_lastSeenSelfComponent = -2;
    private Quaternion m_compensatedInertiaRotation = Quaternion.identity;
    private float m_compensatedMass = float.NaN;

    public static bool HingeAnchorClampEnabled = true;
    /// <summary>
    /// When true, shrinking a part keeps the inertia tensor the part would have at its default
    /// scale. See ApplyInertiaCompensation.
    /// </summary>
    public static bool KeepUnscaledInertia = true;
    public static bool LockBuiltInSizeWheel = true;

    /// <summary>
    /// For each contraption, the collider pairs this class has switched to ignore. Pairs are stored
    /// with the lower instance ID first, so (a, b) and (b, a) are one entry. Only pairs in this set
    /// are ever switched back to colliding.
    /// </summary>
    private static readonly Dictionary<Contraption, HashSet<(Collider, Collider)>> s_ignoreOwnersByContraption =
        new Dictionary<Contraption, HashSet<(Collider, Collider)>>();
    private static readonly HashSet<(Collider, Collider)> s_desiredPairBuffer = new HashSet<(Collider, Collider)>();
    private static readonly List<(Collider, Collider)> s_removePairBuffer = new List<(Collider, Collider)>();
    private static readonly List<Contraption> s_deadContraptionBuffer = new List<Contraption>();
    /// <summary>
    /// Maps a contraption to the (frame, part count) of its last rebuild. WasIgnoreRebuiltThisFrame
    /// clears it whenever the frame number changes.
    /// </summary>
    private static readonly Dictionary<Contraption, (int, int)> s_lastIgnoreRebuild = new Dictionary<Contraption, (int, int)>();
    private static int s_lastIgnoreRebuildFrame = -1;
    /// <summary>
    /// Scratch grouping of collider entries by connected component, refilled by every
    /// BuildPartColliderEntries call. The lists and entries come from the pools below.
    /// </summary>
    private static readonly Dictionary<int, List<PartColliderEntry>> s_entriesByComponent = new Dictionary<int, List<PartColliderEntry>>();
    private static readonly List<PartColliderEntry> s_entryPool = new List<PartColliderEntry>();
    private static readonly List<List<PartColliderEntry>> s_componentListPool = new List<List<PartColliderEntry>>();
    private static readonly Dictionary<Collider, int> s_colliderIds = new Dictionary<Collider, int>();
    /// <summary>
    /// Generated sphere meshes keyed by radius and center rounded to thousandths. Parts with the
    /// same collider shape share one mesh.
    /// </summary>
    private static readonly Dictionary<string, Mesh> s_ellipseMeshCache = new Dictionary<string, Mesh>();

    /// <summary>
    /// With LockBuiltInSizeWheel on, off-road wheels refuse size and stretch edits. Their size is
    /// handled through the wheel scale instead.
    /// </summary>
    public static bool IsSizeLocked(BasePart part) {
        return LockBuiltInSizeWheel && part is OffRoadWheel;
    }

    /// <summary>按零件的铰链连接方向给出可建立的远程链接数。</summary>
    public static int GetRemoteLinkMax(BasePart part) {
        if (part == null || part.m_jointConnectionType == BasePart.JointConnectionType.None) return 0;
        // Any allows 4 links. LeftAndRight and UpAndDown allow 2. None allows 0. Every other
        // direction allows 1. A part whose joint connection type is None allows 0 regardless of
        // direction.
        switch (part.m_jointConnectionDirection) {
            case BasePart.JointConnectionDirection.Any:
                return 4;
            case BasePart.JointConnectionDirection.LeftAndRight:
            case BasePart.JointConnectionDirection.UpAndDown:
                return 2;
            case BasePart.JointConnectionDirection.None:
                return 0;
            default:
                return 1;
        }
    }

    public static bool IsRemoteLinkAvailable(BasePart part) {
        return part != null;
    }

    public bool RemoteLinkEnabled {
        get { return m_remoteLink; }
    }

    /// <summary>
    /// True only when the part already has an override component with remote links switched on. It
    /// never creates the component.
    /// </summary>
    public static bool IsRemoteMode(BasePart part) {
        if (part == null || !IsRemoteLinkAvailable(part)) return false;
        var overridable = Find(part);
        return overridable != null && overridable.RemoteLinkEnabled;
    }

    /// <summary>
    /// Refreshes the slots from live parts before counting. The count includes placeholder entries
    /// whose part is missing.
    /// </summary>
    public int RemoteLinkCount {
        get {
            EnsureRemoteLinkParts();
            RefreshRemoteLinkParts(null);
            return m_remoteLinkParts.Count;
        }
    }

    /// <summary>
    /// The offsets are reset both ways, because a remote offset is meaningless on the grid and a
    /// grid part starts remote placement from its own cell. Turning links on frees the grid cell.
    /// Turning them off re-aligns the part and refreshes its connections and neighbour visuals, so
    /// it joins its neighbours again.
    /// </summary>
    public void SetRemoteLink(BasePart part, bool on) {
        m_remoteLink = on;
        if (part == null) return;
        SetConstructionGridOccupancy(part, on);
        m_offsetX = 0f;
        m_offsetY = 0f;
        ApplyTransformOverride(part);
        if (!on && part.contraption != null) {
            part.contraption.AutoAlign(part);
            part.OnChangeConnections();
            part.contraption.RefreshNeighboursVisual(part.m_coordX, part.m_coordY, part.LayerIndex);
            part.contraption.RefreshConnections();
        }
    }

    public static bool IsDockMergeAvailable(BasePart part) {
        return part != null && PartExtensions.IsMarker(part);
    }

    public bool DockMerge {
        get { return m_dockMerge; }
    }

    public void SetDockMerge(bool on) {
        m_dockMerge = on;
    }

    /// <summary>
    /// Applies to frames other than BoxFrame. Every shape setter and decoder path checks this
    /// first.
    /// </summary>
    public static bool IsFrameShapeAvailable(BasePart part) {
        return part is Frame and not BoxFrame;
    }

    public int FrameShape { get { return m_frameShape; } }

    public void SetFrameShape(BasePart part, float value) {
        if (!IsFrameShapeAvailable(part)) return;
        // Wraps rather than clamps. For example, 4.6 rounds to 5, and 5 % 3 gives 2 (semicircle).
        // For -1, -1 % 3 is -1, and adding 3 gives 2. ShapeApplied fires only when the stored
        // shape actually changes.
        int shape = Mathf.RoundToInt(value) % (FrameShapeMax + 1);
        if (shape < 0) shape += FrameShapeMax + 1;
        if (shape > FrameShapeMax) shape = FrameShapeSquare;
        if (shape == m_frameShape) return;
        m_frameShape = shape;
        ShapeApplied?.Invoke(part);
    }

    /// <summary>
    /// A match counts either by object or by stored cell. A placeholder slot therefore matches the
    /// part that now sits in that cell, even before it is bound.
    /// </summary>
    public bool HasRemoteLink(BasePart other) {
        if (other == null || other.Equals(null)) return false;
        EnsureRemoteLinkParts();
        RefreshRemoteLinkParts(null);
        if (m_remoteLinkParts.Contains(other)) return true;
        return m_remoteLinkSlots.IndexOf(CellOf(other)) >= 0;
    }

    public bool AddRemoteLink(BasePart other) {
        var owner = Owner();
        // Resolution needs a contraption: the owner's, or the level's prototype contraption. If
        // neither is available and saved cells exist, adding would rebuild the string from empty
        // lists and erase the saved links, so the call returns false instead.
        if (!m_remoteLinksResolved) {
            ResolveRemoteLinks(owner != null && owner.contraption != null ? owner.contraption : CurrentContraption());
            // Saved cells that could not be parsed yet must not be overwritten.
            if (!m_remoteLinksResolved && !string.IsNullOrEmpty(m_remoteLinkCells)) return false;
        }
        EnsureRemoteLinkParts();
        RefreshRemoteLinkParts(null);
        // Rejects destroyed parts, the owner itself, and duplicates by object or cell. The count
        // check then uses the owner's GetRemoteLinkMax, so a part with no joint connection can
        // never gain a link.
        if (other == null || other.Equals(null) || other == owner || HasRemoteLink(other)) return false;
        if (m_remoteLinkParts.Count >= GetRemoteLinkMax(owner)) return false;
        m_remoteLinkParts.Add(other);
        m_remoteLinkSlots.Add(CellOf(other));
        RebuildRemoteLinkCells();
        return true;
    }

    public bool RemoveRemoteLink(BasePart other) {
        if (other == null || other.Equals(null)) return false;
        EnsureRemoteLinkParts();
        RefreshRemoteLinkParts(null);
        int index = m_remoteLinkParts.IndexOf(other);
        if (index < 0) index = m_remoteLinkSlots.IndexOf(CellOf(other));
        if (index < 0) return false;
        m_remoteLinkParts.RemoveAt(index);
        m_remoteLinkSlots.RemoveAt(index);
        RebuildRemoteLinkCells();
        return true;
    }

    public void ClearRemoteLinks() {
        EnsureRemoteLinkParts();
        m_remoteLinkParts.Clear();
        m_remoteLinkSlots.Clear();
        m_remoteLinkCells = string.Empty;
        m_remoteLinksResolved = true;
    }

    public BasePart GetRemoteLink(int index) {
        EnsureRemoteLinkParts();
        RefreshRemoteLinkParts(null);
        return index >= 0 && index < m_remoteLinkParts.Count ? m_remoteLinkParts[index] : null;
    }

    /// <summary>
    /// Rebuilds both lists from m_remoteLinkCells. Without a contraption it only marks the links
    /// unresolved and returns 0, leaving the string untouched for a later attempt.
    /// </summary>
    public int ResolveRemoteLinks(Contraption contraption) {
        if (contraption == null) {
            m_remoteLinksResolved = false;
            return 0;
        }

        EnsureRemoteLinkParts();
        m_remoteLinkParts.Clear();
        m_remoteLinkSlots.Clear();
        if (contraption != null && !string.IsNullOrEmpty(m_remoteLinkCells)) {
            string[] tokens = m_remoteLinkCells.Split('|');
            int max = GetRemoteLinkMax(Owner());
            // Stops at the owner's link limit and skips unparsable tokens and repeated cells. For
            // example, "3:4:0|bad|3:4:0|5:1:0" with a limit of 2 yields slots (3,4,0) and (5,1,0).
            for (int i = 0; i < tokens.Length && m_remoteLinkSlots.Count < max; i++) {
                int x, y, layer;
                if (!TryParseRemoteCell(tokens[i], out x, out y, out layer)) continue;
                var slot = new UnityEngine.Vector3Int(x, y, layer);
                if (m_remoteLinkSlots.Contains(slot)) continue;
                var part = FindPartByStoredCell(contraption, x, y, layer);
                // A slot that points at the owner itself is kept as an empty placeholder, so the
                // part is never linked to itself.
                if (part == Owner()) part = null;
                m_remoteLinkSlots.Add(slot);
                // 保存的格子上找不到零件时保留空位。
                m_remoteLinkParts.Add(part);
            }
        }
        m_remoteLinksResolved = true;
        RefreshRemoteLinkParts(contraption);
        return m_remoteLinkParts.Count;
    }

    /// <summary>
    /// The entry point for callers that need current links. On the first call it parses the string.
    /// Later calls re-find missing parts and rewrite the string from live cells, so the saved cells
    /// follow parts that have moved.
    /// </summary>
    public int EnsureResolved(Contraption contraption) {
        if (!m_remoteLinksResolved) return ResolveRemoteLinks(contraption);
        EnsureRemoteLinkParts();
        RefreshRemoteLinkParts(contraption);
        RebuildRemoteLinkCells();
        return m_remoteLinkParts.Count;
    }

    /// <summary>
    /// Writes the string only after resolution. Before that, the lists are empty and rebuilding
    /// would wipe the saved cells.
    /// </summary>
    private void SyncRemoteLinkCells() {
        if (m_remoteLinksResolved) RebuildRemoteLinkCells();
    }

    /// <summary>
    /// 先按网格查找零件；远程零件不占网格，再按零件自身保存的坐标与图层逐个比对。
    /// </summary>
    private static BasePart FindPartByStoredCell(Contraption contraption, int x, int y, int layer) {
        // Two lookups are needed because a remote part is not registered in the grid map. The
        // linear scan over all parts finds it by its stored coordinates and layer.
        if (contraption == null) return null;
        var part = contraption.FindPartAt(x, y, layer);
        if (part != null) return part;
        var parts = contraption.Parts;
        for (int i = 0; i < parts.Count; i++) {
            var candidate = parts[i];
            if (candidate == null || candidate.Equals(null)) continue;
            if (candidate.m_coordX == x && candidate.m_coordY == y && candidate.LayerIndex == layer) return candidate;
        }
        return null;
    }

    /// <summary>
    /// A live part always updates its slot to the part's current cell. A destroyed or missing part
    /// is looked up again by slot, but only when a contraption is supplied. Callers that pass null
    /// just sync the slots.
    /// </summary>
    private void RefreshRemoteLinkParts(Contraption contraption) {
        var owner = Owner();
        for (int i = 0; i < m_remoteLinkSlots.Count; i++) {
            var part = m_remoteLinkParts[i];
            if (part != null && !part.Equals(null)) {
                m_remoteLinkSlots[i] = CellOf(part);
            } else if (contraption != null) {
                var slot = m_remoteLinkSlots[i];
                var found = FindPartByStoredCell(contraption, slot.x, slot.y, slot.z);
                if (found != null && found != owner) m_remoteLinkParts[i] = found;
            }
        }
    }

    /// <summary>
    /// Produces "x:y:layer" tokens joined by '|'. For example, slots (3,4,0) and (5,-1,1) give
    /// "3:4:0|5:-1:1". Placeholder slots are written too, so an unbound link survives a save.
    /// </summary>
    private void RebuildRemoteLinkCells() {
        EnsureRemoteLinkParts();
        RefreshRemoteLinkParts(null);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < m_remoteLinkSlots.Count; i++) {
            var cell = m_remoteLinkSlots[i];
            if (sb.Length > 0) sb.Append('|');
            sb.Append(cell.x).Append(':').Append(cell.y).Append(':').Append(cell.z);
        }
        m_remoteLinkCells = sb.ToString();
        m_remoteLinksResolved = true;
    }

    private static UnityEngine.Vector3Int CellOf(BasePart part) {
        return new UnityEngine.Vector3Int(part.m_coordX, part.m_coordY, part.LayerIndex);
    }

    /// <summary>
    /// 零件移动或跨层后，把其它远程零件指向旧格的绑定改指新格。
    /// 必须在移动前记下 (oldX, oldY, oldLayer) 再调用。
    /// </summary>
    public static void NotifyPartMoved(int oldX, int oldY, int oldLayer, BasePart moved) {
        // Wraps a single move so that all rebinding goes through NotifyPartsMoved.
        if (moved == null || moved.Equals(null)) return;
        NotifyPartsMoved(new List<PartMoveRecord>(1) { new PartMoveRecord {
            oldX = oldX, oldY = oldY, oldLayer = oldLayer, moved = moved
        } });
    }

    public static void NotifyPartsMoved(List<PartMoveRecord> moves) {
        if (moves == null || moves.Count == 0) return;
        // Only the level's prototype contraption is searched. Without one, no links are rebound.
        Contraption contraption = CurrentContraption();
        if (contraption == null) return;
        var parts = contraption.Parts;
        if (parts == null) return;
        for (int i = 0; i < parts.Count; i++) {
            var owner = Find(parts[i]);
            if (owner == null || !owner.RemoteLinkEnabled) continue;
            owner.RebindMovedSlots(contraption, moves);
        }
    }

    /// <summary>
    /// Before resolution, only the string is rewritten. After it, a slot is rebound if it held the
    /// moved part's old cell or referenced the moved part itself. The first matching move wins for
    /// each slot.
    /// </summary>
    private void RebindMovedSlots(Contraption contraption, List<PartMoveRecord> moves) {
        if (!m_remoteLinksResolved) {
            RebindMovedCellsInString(moves);
            return;
        }

        EnsureRemoteLinkParts();
        RefreshRemoteLinkParts(null);
        bool changed = false;
        for (int i = 0; i < m_remoteLinkSlots.Count; i++) {
            var part = m_remoteLinkParts[i];
            for (int n = 0; n < moves.Count; n++) {
                var move = moves[n];
                if (move.moved == null || move.moved.Equals(null)) continue;
                bool sameSlot = m_remoteLinkSlots[i] == new UnityEngine.Vector3Int(move.oldX, move.oldY, move.oldLayer);
                bool sameObject = part != null && !part.Equals(null) && part == move.moved;
                if (!sameSlot && !sameObject) continue;
                m_remoteLinkSlots[i] = CellOf(move.moved);
                m_remoteLinkParts[i] = move.moved;
                changed = true;
                break;
            }
        }

        if (changed) RebuildRemoteLinkCells();
    }

    /// <summary>
    /// Tokens that do not parse, and cells that match no move, are kept exactly as they were.
    /// Rewritten tokens always use the three-part x:y:layer form.
    /// </summary>
    private bool RebindMovedCellsInString(List<PartMoveRecord> moves) {
        if (string.IsNullOrEmpty(m_remoteLinkCells)) return false;
        var tokens = m_remoteLinkCells.Split('|');
        bool changed = false;
        for (int i = 0; i < tokens.Length; i++) {
            int x, y, layer;
            if (!TryParseRemoteCell(tokens[i], out x, out y, out layer)) continue;
            for (int n = 0; n < moves.Count; n++) {
                var move = moves[n];
                if (move.moved == null || move.moved.Equals(null)) continue;
                if (x != move.oldX || y != move.oldY || layer != move.oldLayer) continue;
                tokens[i] = move.moved.m_coordX + ":" + move.moved.m_coordY + ":" + move.moved.LayerIndex;
                changed = true;
                break;
            }
        }
        if (changed) m_remoteLinkCells = string.Join("|", tokens);
        return changed;
    }

    private static Contraption CurrentContraption() {
        try {
            var level = WPFMonoBehaviour.levelManager;
            // The try/catch and the bool conversion turn a missing or destroyed level manager into
            // null instead of an exception.
            if (level == null || !(bool)level) return null;
            return level.ContraptionProto;
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// Accepts ':', ',', space or tab as separators and drops empty pieces. For example, "3, -2"
    /// gives x=3, y=-2 with the base layer, and "3:4:2" also passes its layer through
    /// ContraptionLayer.Clamp. A token with fewer than two numbers fails. A third piece that does
    /// not parse leaves the base layer.
    /// </summary>
    private static bool TryParseRemoteCell(string text, out int x, out int y, out int layer) {
        x = 0;
        y = 0;
        layer = ContraptionLayer.BaseLayer;
        if (string.IsNullOrEmpty(text)) return false;

        // 兼容 2 段的 x:y
        var raw = text.Split(new[] { ':', ',', ' ', '\t' });
        var parts = new string[raw.Length];
        int count = 0;
        for (int i = 0; i < raw.Length; i++) {
            if (!string.IsNullOrEmpty(raw[i])) parts[count++] = raw[i];
        }
        if (count < 2) return false;
        if (!int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out x)) return false;
        if (!int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out y)) return false;
        if (count >= 3 && int.TryParse(parts[2], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int parsedLayer))
            layer = ContraptionLayer.Clamp(parsedLayer);
        return true;
    }

    /// <summary>
    /// 保证远程零件列表与槽位列表存在且长度一致。
    /// </summary>
    private void EnsureRemoteLinkParts() {
        // Pads whichever list is shorter. A part without a slot gets its current cell, or (0,0,0)
        // if it is destroyed. A slot without a part gets a null placeholder. Index i then always
        // pairs a part with its slot.
        if (m_remoteLinkParts == null) m_remoteLinkParts = new List<BasePart>();
        if (m_remoteLinkSlots == null) m_remoteLinkSlots = new List<UnityEngine.Vector3Int>();
        while (m_remoteLinkSlots.Count < m_remoteLinkParts.Count) {
            var part = m_remoteLinkParts[m_remoteLinkSlots.Count];
            m_remoteLinkSlots.Add(part != null && !part.Equals(null) ? CellOf(part) : UnityEngine.Vector3Int.zero);
        }
        while (m_remoteLinkParts.Count < m_remoteLinkSlots.Count) {
            m_remoteLinkParts.Add(null);
        }
    }

    /// <summary>
    /// Falls back to GetComponent while m_part is not yet set, for example when a static helper
    /// reaches this component before Awake.
    /// </summary>
    private BasePart Owner() {
        return m_part != null ? m_part : GetComponent<BasePart>();
    }

    /// <summary>
    /// 成员覆盖映射：覆盖路径到序列化字符串。
    /// </summary>
    public Dictionary<string, string> MemberOverrides {
        get { EnsureMemberOverrides(); return m_memberOverrides; }
    }

    /// <summary>
    /// Built once per instance from the serialized lists. Empty paths are skipped, and a repeated
    /// path keeps its later value.
    /// </summary>
    private void EnsureMemberOverrides() {
        if (m_memberOverrides != null) return;
        m_memberOverrides = new Dictionary<string, string>(StringComparer.Ordinal);
        int count = Mathf.Min(m_memberPaths.Count, m_memberValues.Count);
        for (int i = 0; i < count; i++) {
            if (!string.IsNullOrEmpty(m_memberPaths[i])) m_memberOverrides[m_memberPaths[i]] = m_memberValues[i];
        }
    }

    /// <summary>
    /// 把字典写回两份并列的序列化列表。
    /// </summary>
    private void FlushMemberOverrides() {
        // The list order follows dictionary enumeration, so the saved order of members is not
        // fixed.
        m_memberPaths.Clear();
        m_memberValues.Clear();
        foreach (var pair in m_memberOverrides) {
            m_memberPaths.Add(pair.Key);
            m_memberValues.Add(pair.Value);
        }
    }

    /// <summary>首次触达时记录成员原值，供成员重置恢复。</summary>
    private void EnsureMemberBase(BasePart part) {
        // Runs only once. ApplyMemberOverrides and SetMemberValue call it before writing any
        // member, so the recorded values are the part's own and not overridden ones.
        if (m_memberBase != null || part == null) return;
        m_memberBase = new Dictionary<string, string>(StringComparer.Ordinal);
        var members = PartMemberTuner.Discover(part);
        for (int i = 0; i < members.Count; i++) {
            m_memberBase[members[i].Path] = PartMemberTuner.Read(members[i]);
        }
    }

    /// <summary>
    /// 把已保存的成员覆盖写回零件。
    /// </summary>
    public void ApplyMemberOverrides(BasePart part) {
        // Each stored path is matched against the members discovered on this part. A path the part
        // no longer has is kept in the dictionary but not applied. Numeric special members go
        // through the dedicated setters, so their clamping and side effects apply.
        if (part == null) return;
        EnsureMemberOverrides();
        EnsureMemberBase(part);
        if (m_memberOverrides.Count == 0) return;
        var members = PartMemberTuner.Discover(part);
        for (int i = 0; i < members.Count; i++) {
            string text;
            if (!m_memberOverrides.TryGetValue(members[i].Path, out text)) continue;
            if (!WriteSpecialMember(this, part, members[i].Path, text))
                PartMemberTuner.Write(members[i], text);
        }
    }

    /// <summary>剥掉组件名前缀，只留成员名：
    /// "Spring:m_stiffness" -> "m_stiffness"、"m_mass" -> "m_mass"。</summary>
    private static string MemberNameOf(string path) {
        if (string.IsNullOrEmpty(path)) return path;
        int colon = path.LastIndexOf(':');
        return colon >= 0 && colon < path.Length - 1 ? path.Substring(colon + 1) : path;
    }

    /// <summary>剥掉成员名，只留组件名：
    /// "Spring:m_stiffness" -> "Spring"；"m_mass" 这种顶层字段返回空串。</summary>
    private static string ComponentNameOf(string path) {
        // The test is colon > 0, so a leading colon such as ":m_x" also counts as having no
        // component and returns an empty string.
        if (string.IsNullOrEmpty(path)) return path;
        int colon = path.LastIndexOf(':');
        return colon > 0 ? path.Substring(0, colon) : string.Empty;
    }

    /// <summary>路径的组件是本组件或零件自身类型（含基类）时返回 true。</summary>
    private static bool IsOwnMember(string path, BasePart part) {
        // Compares short type names up the inheritance chain. For example, "Spring:m_stiffness"
        // matches only a part whose class or a base class is named Spring. Top-level paths with no
        // component never match.
        if (part == null) return false;
        string component = ComponentNameOf(path);
        if (string.IsNullOrEmpty(component)) return false;
        Type type = part.GetType();
        if (component == "PartPhysicsOverride") return true;
        while (type != null) {
            if (type.Name == component) return true;
            type = type.BaseType;
        }
        return false;
    }

    /// <summary>
    /// Returns false whenever the value is not numeric, the path belongs to another component, the
    /// name is not special, or the feature is unavailable for this part. The caller then falls back
    /// to a plain reflected write.
    /// </summary>
    private static bool WriteSpecialMember(PartPhysicsOverride self, BasePart part, string path, string text) {
        float value;
        if (!PartMemberTuner.TryParseNumber(text, out value)) return false;
        if (!IsOwnMember(path, part)) return false;

        switch (MemberNameOf(path)) {
            case "m_mass":
                self.SetMass(part, value);
                return true;
            case "_power":
                self.SetPower(part, value);
                return true;
            case "_suction":
                self.SetSuction(part, value);
                return true;
            case "_size":
                self.SetSize(part, value);
                return true;
            case "_stretchX":
                self.SetStretchX(part, value);
                return true;
            case "_stretchY":
                self.SetStretchY(part, value);
                return true;
            case "_offX":
                self.SetOffsetX(part, value);
                return true;
            case "_offY":
                self.SetOffsetY(part, value);
                return true;
            case "_rotZ":
                self.SetRotationZ(part, value);
                return true;
            case "_layer":
                self.SetLayer(part, value);
                return true;
            case "_wheelScale":
                if (!IsWheelScaleAvailable(part)) return false;
                self.SetWheelScale(part, value);
                return true;
            case "_remoteLink":
                if (!IsRemoteLinkAvailable(part)) return false;
                self.SetRemoteLink(part, value != 0f);
                return true;
            case "_dockMerge":
                if (!IsDockMergeAvailable(part)) return false;
                self.SetDockMerge(value != 0f);
                return true;
            case "_shape":
                if (!IsFrameShapeAvailable(part)) return false;
                self.SetFrameShape(part, value);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// 按覆盖路径返回「覆盖或默认」的显示值，路径不属于本零件时返回 null。
    /// </summary>
    public string ReadMemberDisplay(string path) {
        return ReadMemberDisplay(path, null);
    }

    /// <summary>
    /// Paths prefixed with PartPhysicsOverride are answered without a part. Any other prefix needs
    /// a part whose type chain matches. The one-argument overload passes null, so it answers only
    /// the PartPhysicsOverride prefix.
    /// </summary>
    public string ReadMemberDisplay(string path, BasePart part) {
        string member = MemberNameOf(path);
        if (ComponentNameOf(path) != "PartPhysicsOverride") {
            if (part == null || !IsOwnMember(path, part)) return null;
        }

        switch (member) {
            case "m_mass":
                // Mass shows the captured game default when not overridden. Power, suction and
                // size are multipliers, so they show 1.
                return (HasMass ? m_massOverride : m_defaultMass).ToString(OffsetFormat, NumberFormatInfo.InvariantInfo);
            case "_power":
                return (HasPower ? m_powerOverride : 1f).ToString(OffsetFormat, NumberFormatInfo.InvariantInfo);
            case "_suction":
                return (HasSuction ? m_suctionOverride : 1f).ToString(OffsetFormat, NumberFormatInfo.InvariantInfo);
            case "_size":
                return (HasSize ? m_sizeOverride : 1f).ToString(OffsetFormat, NumberFormatInfo.InvariantInfo);
            case "_stretchX":
                return m_stretchX.ToString(OffsetFormat, NumberFormatInfo.InvariantInfo);
            case "_stretchY":
                return m_stretchY.ToString(OffsetFormat, NumberFormatInfo.InvariantInfo);
            case "_offX":
                return m_offsetX.ToString(OffsetFormat, NumberFormatInfo.InvariantInfo);
            case "_offY":
                return m_offsetY.ToString(OffsetFormat, NumberFormatInfo.InvariantInfo);
            case "_rotZ":
                return m_rotZ.ToString("0.#", NumberFormatInfo.InvariantInfo);
            case "_layer":
                return m_layer.ToString(NumberFormatInfo.InvariantInfo);
            case "_wheelScale":
                return WheelScale.ToString(OffsetFormat, NumberFormatInfo.InvariantInfo);
            case "_remoteLink":
                return RemoteLinkEnabled ? "1" : "0";
            case "_dockMerge":
                return m_dockMerge ? "1" : "0";
            case "_shape":
                return m_frameShape.ToString(NumberFormatInfo.InvariantInfo);
            default:
                return null;
        }
    }

    private string ReadSpecialMember(string path) {
        return ReadMemberDisplay(path) ?? string.Empty;
    }

    /// <summary>按覆盖路径写入零件成员，并记录覆盖值。</summary>
    public bool SetMemberValue(BasePart part, string path, string text) {
        // Only a path that PartMemberTuner discovers on this part can be set. For special members
        // the value lives in this component's own fields and Apply writes it out. Any other member
        // is written by reflection and read back, so the stored override is the normalized value
        // the member actually holds.
        if (part == null || string.IsNullOrEmpty(path)) return false;
        EnsureMemberOverrides();
        EnsureMemberBase(part);
        var members = PartMemberTuner.Discover(part);
        for (int i = 0; i < members.Count; i++) {
            if (members[i].Path != path) continue;
            string value;
            if (WriteSpecialMember(this, part, path, text)) {
                value = ReadSpecialMember(path);
                // 特殊成员由本组件自己的字段保存，不进覆盖表。
                m_memberOverrides.Remove(path);
                FlushMemberOverrides();
                Apply(part);
                RememberEdited(part);
                return true;
            }
            if (!PartMemberTuner.Write(members[i], text)) return false;
            value = PartMemberTuner.Read(members[i]);
            string baseline;
            // An edit that returns a member to its recorded baseline removes the override instead
            // of storing a copy of the default.
            if (m_memberBase != null && m_memberBase.TryGetValue(path, out baseline) && baseline == value)
                m_memberOverrides.Remove(path);
            else m_memberOverrides[path] = value;
            FlushMemberOverrides();
            RememberEdited(part);
            return true;
        }
        return false;
    }

    /// <summary>
    /// 成员重置：写回记录的原值并丢掉所有成员覆盖。
    /// </summary>
    public void ResetMemberOverrides(BasePart part) {
        // Baselines are written back only if they were recorded and a part is given. The override
        // map is cleared either way.
        EnsureMemberOverrides();
        if (m_memberBase != null && part != null) {
            var members = PartMemberTuner.Discover(part);
            for (int i = 0; i < members.Count; i++) {
                string baseline;
                if (m_memberBase.TryGetValue(members[i].Path, out baseline))
                    PartMemberTuner.Write(members[i], baseline);
            }
        }
        m_memberOverrides.Clear();
        FlushMemberOverrides();
    }

    /// <summary>
    /// 把零件覆盖压成 <see cref="DecodeMembers"/> 可读的一行字符串，
    /// 各项以 <c>KEY=value</c> 形式用分号连接。
    /// </summary>
    public string EncodeMembers() {
        // Only non-default values are written. For example, an X offset of 0.5, layer 2 and remote
        // links on with one cell give "@offX=0.5;@layer=2;@remoteLink=1;@remoteCells=3:4:0".
        // Reserved keys start with '@', which keeps them apart from member paths. Cells use '|'
        // and ':', so they do not clash with the ';' separator.
        EnsureMemberOverrides();
        var parts = new List<string>(m_memberOverrides.Count + 3);
        if (m_offsetX != 0f) parts.Add(ReservedOffsetX + "=" + m_offsetX.ToString("0.#####", NumberFormatInfo.InvariantInfo));
        if (m_offsetY != 0f) parts.Add(ReservedOffsetY + "=" + m_offsetY.ToString("0.#####", NumberFormatInfo.InvariantInfo));
        if (m_rotZ != 0f) parts.Add(ReservedRotZ + "=" + m_rotZ.ToString("0.####", NumberFormatInfo.InvariantInfo));
        if (!Mathf.Approximately(m_stretchX, 1f)) parts.Add(ReservedStretchX + "=" + m_stretchX.ToString("0.####", NumberFormatInfo.InvariantInfo));
        if (!Mathf.Approximately(m_stretchY, 1f)) parts.Add(ReservedStretchY + "=" + m_stretchY.ToString("0.####", NumberFormatInfo.InvariantInfo));
        if (m_layer != 0) parts.Add(ReservedLayer + "=" + m_layer.ToString(NumberFormatInfo.InvariantInfo));
        if (HasWheelScale) parts.Add(ReservedWheelScale + "=" + m_wheelScale.ToString("0.####", NumberFormatInfo.InvariantInfo));
        // Rewrites the cell string from live link positions first, but only once links have been
        // resolved, so the saved cells reflect moved parts.
        SyncRemoteLinkCells();
        if (m_remoteLink) parts.Add(ReservedRemoteLink + "=1");
        if (!string.IsNullOrEmpty(m_remoteLinkCells)) parts.Add(ReservedRemoteCells + "=" + m_remoteLinkCells);
        if (!m_dockMerge) parts.Add(ReservedDockMerge + "=0");
        if (m_frameShape != FrameShapeSquare) parts.Add(ReservedFrameShape + "=" + m_frameShape.ToString(NumberFormatInfo.InvariantInfo));
        foreach (var pair in m_memberOverrides) parts.Add(pair.Key + "=" + pair.Value);
        // An empty result marks a part with no encoded overrides. Bind uses that to decide whether
        // a component is needed at all.
        return parts.Count == 0 ? string.Empty : string.Join(";", parts);
    }

    /// <summary>
    /// 从字符串还原覆盖。开头先把所有本地字段恢复为默认值。
    /// </summary>
    public void DecodeMembers(string data) {
        // Every field the string can set is reset first, so a key missing from the data means its
        // default. Mass, gravity, drag, size, power and suction are not in the string; Bind sets
        // them after this call. Links are left unresolved for the next resolve.
        EnsureMemberOverrides();
        m_memberOverrides.Clear();
        m_offsetX = 0f;
        m_offsetY = 0f;
        m_rotZ = 0f;
        m_stretchX = 1f;
        m_stretchY = 1f;
        m_layer = 0;
        m_wheelScale = UnsetFloat;
        m_remoteLink = false;
        m_remoteLinkCells = string.Empty;
        m_remoteLinksResolved = false;
        m_dockMerge = true;
        m_frameShape = FrameShapeSquare;
        EnsureRemoteLinkParts();
        m_remoteLinkParts.Clear();
        m_remoteLinkSlots.Clear();
        if (!string.IsNullOrEmpty(data)) {
            foreach (var token in data.Split(';')) {
                if (token.Length == 0) continue;
                int split = token.IndexOf('=');
                // A token needs a non-empty key and a non-empty value. For example, "=1" and
                // "@offX=" are skipped.
                if (split <= 0 || split >= token.Length - 1) continue;
                string key = token.Substring(0, split);
                string text = token.Substring(split + 1);
                if (key == ReservedOffsetX || key == ReservedOffsetY || key == ReservedRotZ ||
                    key == ReservedStretchX || key == ReservedStretchY || key == ReservedLayer || key == ReservedWheelScale ||
                    key == ReservedRemoteLink || key == ReservedRemoteCells || key == ReservedDockMerge || key == ReservedFrameShape) {
                    // The cell list is stored as raw text. It is parsed later, against a
                    // contraption, by ResolveRemoteLinks.
                    if (key == ReservedRemoteCells) {
                        m_remoteLinkCells = text;
                        continue;
                    }
                    float value;
                    // Values are clamped the same way the setters clamp them. For example,
                    // "@layer=70" becomes 50 and "@rotZ=270" becomes -90. The frame shape is
                    // clamped here and not wrapped, so 4 becomes 2, while SetFrameShape would turn
                    // 4 into 1.
                    if (!PartMemberTuner.TryParseNumber(text, out value)) continue;
                    if (key == ReservedOffsetX) m_offsetX = ClampOffset(value);
                    else if (key == ReservedOffsetY) m_offsetY = ClampOffset(value);
                    else if (key == ReservedStretchX) m_stretchX = ClampNoCap(value, SizeMin);
                    else if (key == ReservedStretchY) m_stretchY = ClampNoCap(value, SizeMin);
                    else if (key == ReservedLayer) m_layer = Mathf.Clamp(Mathf.RoundToInt(value), -LayerMax, LayerMax);
                    else if (key == ReservedWheelScale) m_wheelScale = ClampNoCap(value, SizeMin);
                    else if (key == ReservedRemoteLink)   m_remoteLink = value != 0f;
                    else if (key == ReservedDockMerge)     m_dockMerge = value != 0f;
                    else if (key == ReservedFrameShape) m_frameShape = Mathf.Clamp(Mathf.RoundToInt(value), FrameShapeSquare, FrameShapeMax);
                    else m_rotZ = Mathf.DeltaAngle(0f, value);
                } else if (!IsStructuralLayerMember(key)) {
                    // Any other key is kept as a member override, except paths that name the
                    // part's layer. The layer is restored from the unit's own layer field in
                    // BindUnit.
                    m_memberOverrides[key] = text;
                }
            }
        }
        FlushMemberOverrides();
    }

    /// <summary>
    /// For example, "BasePart:m_layerIndex" and a bare "IsOnBaseLayer" both match.
    /// </summary>
    private static bool IsStructuralLayerMember(string path) {
        if (string.IsNullOrEmpty(path)) return false;
        int colon = path.LastIndexOf(':');
        string member = colon >= 0 && colon < path.Length - 1 ? path.Substring(colon + 1) : path;
        return member == "m_layerIndex" || member == "LayerIndex" || member == "IsOnBaseLayer";
    }

    /// <summary>
    /// These search inactive children too, so a disabled propeller, fan, magnet or spring still
    /// counts.
    /// </summary>
    public static bool HasPropeller(BasePart part) {
        return part != null && part.GetComponentInChildren<FanPropeller>(true) != null;
    }

    public static bool HasFan(BasePart part) {
        return part != null && part.GetComponentInChildren<Fan>(true) != null;
    }

    public static bool HasMagnet(BasePart part) {
        return part != null && part.GetComponentInChildren<SuperMagnet>(true) != null;
    }

    public static bool HasSpring(BasePart part) {
        return part != null && part.GetComponentInChildren<Spring>(true) != null;
    }

    public float MassOverride {
        get { return m_massOverride; }
    }

    /// <summary>重力覆盖：-1 表示游戏默认，0 = 强制关，1 = 强制开。</summary>
    public int GravityOverride {
        get { return m_gravityOverride; }
    }

    public int DragOverride {
        get { return m_dragOverride; }
    }

    public float SizeOverride {
        get { return m_sizeOverride; }
    }

    public float PowerOverride {
        get { return m_powerOverride; }
    }
    public float SuctionOverride {
        get { return m_suctionOverride; }
    }
    public bool HasMass {
        get { return m_massOverride >= 0f; }
    }

    public bool HasGravity {
        get { return m_gravityOverride >= 0; }
    }

    public bool HasDrag {
        get { return m_dragOverride >= 0; }
    }

    public bool HasSize {
        get { return m_sizeOverride >= 0f; }
    }
    public bool HasPower {
        get { return m_powerOverride >= 0f; }
    }
    public bool HasSuction {
        get { return m_suctionOverride >= 0f; }
    }

    /// <summary>
    /// Only ApplyTo consults this: a part without any of these overrides is not re-applied.
    /// </summary>
    public bool HasAny {
        get { return HasMass || HasGravity || HasDrag || HasSize || HasPower || HasSuction || HasMemberOverrides || HasTransformOverride || m_frameShape != FrameShapeSquare; }
    }

    public bool HasMemberOverrides {
        get {
            EnsureMemberOverrides();
            return m_memberOverrides.Count > 0;
        }
    }

    /// <summary>
    /// 该零件默认的质量，由游戏给出。
    /// </summary>
    public float DefaultMass {
        get { return m_defaultMass; }
    }

    /// <summary>按零件获取覆盖组件；若不存在返回 null。</summary>
    public static PartPhysicsOverride Find(BasePart part) {
        return part != null ? part.GetComponent<PartPhysicsOverride>() : null;
    }

    /// <summary>按零件获取或创建覆盖组件。</summary>
    public static PartPhysicsOverride Ensure(BasePart part) {
        // Newly adding the component captures the part's current local rotation as the game
        // orientation. The extra Z rotation is then composed on top of any turn the game had
        // already applied.
        if (part == null) return null;

        PartPhysicsOverride overridable = part.GetComponent<PartPhysicsOverride>();
        if (overridable == null) {
            // A part the game already turned keeps that turn as its game orientation.
            overridable = part.gameObject.AddComponent<PartPhysicsOverride>();
            overridable.m_gameOrientation = part.transform.localRotation;
        }
        return overridable;
    }

    private void Awake() {
        m_part = GetComponent<BasePart>();
    }

    private void OnEnable() {
        if (m_part == null) m_part = GetComponent<BasePart>();
        EnsureSubscription();
        // Forces a full ignore rebuild on the next Update after enabling, because nothing has been
        // recorded for the current state yet.
        m_collisionIgnoresDirty = true;
    }

    private void OnDisable() {
        Unsubscribe();
    }

    private void OnDestroy() {
        Unsubscribe();
    }

    // 未设置碰撞形状覆盖时每帧直接跳过。
    // 装配体、零件数或所属连通分量变化时重建同一连通分量内的碰撞忽略对。
    private void Update() {
        // Parts without a shape or transform change return at once. Only reshaped parts drive the
        // rebuild, which still covers the whole contraption.
        if (!HasCollisionShapeOverride) return;
        EnsureSubscription();
        var part = m_part;
        if (part == null) return;
        Contraption contraption = part.contraption;
        int partCount = contraption != null && contraption.Parts != null ? contraption.Parts.Count : -1;
        // A rebuild is triggered by a changed-components event, a new contraption, a new part
        // count, or this part moving to another connected component.
        if (m_collisionIgnoresDirty || contraption != m_lastSeenContraption ||
            partCount != m_lastSeenPartCount || part.ConnectedComponent != m_lastSeenSelfComponent) {
            // The first reshaped part to notice a change rebuilds for everyone. Other parts that
            // notice the same contraption and part count in the same frame only record the state
            // and skip the rebuild.
            if (contraption != null && WasIgnoreRebuiltThisFrame(contraption, partCount)) {
                m_collisionIgnoresDirty = false;
                RecomputeSeenState();
                return;
            }
            m_collisionIgnoresDirty = false;
            RecomputeSeenState();
            if (contraption != null) MarkIgnoreRebuiltThisFrame(contraption, partCount);
            RebuildCollisionIgnores(contraption);
        }
    }

    /// <summary>
    /// Re-subscribes whenever the part has moved to another contraption. This keeps one handler on
    /// the current contraption and removes it from the old one.
    /// </summary>
    private void EnsureSubscription() {
        Contraption current = m_part != null ? m_part.contraption : null;
        if (current == m_subscribedContraption) return;
        if (m_subscribedContraption != null) {
            m_subscribedContraption.ConnectedComponentsChanged -=
                OnConnectedComponentsChanged;
        }
        m_subscribedContraption = current;
        if (m_subscribedContraption != null) {
            m_subscribedContraption.ConnectedComponentsChanged +=
                OnConnectedComponentsChanged;
        }
    }

    private void Unsubscribe() {
        if (m_subscribedContraption != null) {
            m_subscribedContraption.ConnectedComponentsChanged -=
                OnConnectedComponentsChanged;
            m_subscribedContraption = null;
        }
    }

    private void OnConnectedComponentsChanged() { m_collisionIgnoresDirty = true; }

    /// <summary>立即重建所在装配体的碰撞忽略对。</summary>
    public void RefreshCollisionIgnores() {
        // Rebuilds at once without checking or marking the per-frame stamp. ResetAll and Apply use
        // it so that new shapes take effect before the next Update.
        if (m_part == null) m_part = GetComponent<BasePart>();
        EnsureSubscription();
        RecomputeSeenState();
        var part = m_part;
        RebuildCollisionIgnores(part != null ? part.contraption : null);
    }

    private void RecomputeSeenState() {
        var self = m_part;
        m_lastSeenContraption = self != null ? self.contraption : null;
        m_lastSeenPartCount = m_lastSeenContraption != null && m_lastSeenContraption.Parts != null
            ? m_lastSeenContraption.Parts.Count : -1;
        m_lastSeenSelfComponent = self != null ? self.ConnectedComponent : -2;
    }

    // 同一帧内对同一 (装配体, 零件总数) 只做一次全量重建。
    private static bool WasIgnoreRebuiltThisFrame(Contraption contraption, int partCount) {
        // The dictionary holds stamps only for the current frame. When a new frame starts it is
        // cleared, so stamps from older frames never match.
        int frame = Time.frameCount;
        if (frame != s_lastIgnoreRebuildFrame) {
            s_lastIgnoreRebuildFrame = frame;
            s_lastIgnoreRebuild.Clear();
        }
        return s_lastIgnoreRebuild.TryGetValue(contraption, out var stamp) &&
            stamp.Item1 == frame && stamp.Item2 == partCount;
    }

    private static void MarkIgnoreRebuiltThisFrame(Contraption contraption, int partCount) {
        s_lastIgnoreRebuild[contraption] = (Time.frameCount, partCount);
    }

    /// <summary>
    /// Hands out pooled entries in order and grows the pool only when a rebuild needs more entries
    /// than any earlier one. An entry keeps its old references until it is reused.
    /// </summary>
    private static PartColliderEntry RentEntry() {
        if (s_usedEntries < s_entryPool.Count) return s_entryPool[s_usedEntries++];
        var entry = new PartColliderEntry();
        s_entryPool.Add(entry);
        s_usedEntries++;
        return entry;
    }

    private static List<PartColliderEntry> RentComponentList() {
        List<PartColliderEntry> list;
        if (s_usedComponentLists < s_componentListPool.Count) {
            list = s_componentListPool[s_usedComponentLists];
        } else {
            list = new List<PartColliderEntry>();
            s_componentListPool.Add(list);
        }
        s_usedComponentLists++;
        list.Clear();
        return list;
    }

    private static bool HasAnyShapeOverride(List<BasePart> parts) {
        for (int i = 0; i < parts.Count; i++) {
            var part = parts[i];
            if (part == null || part.ConnectedComponent < 0) continue;
            var overridable = Find(part);
            if (overridable != null && overridable.HasCollisionShapeOverride) return true;
        }
        return false;
    }

    /// <summary>
    /// Groups parts by connected component, skipping parts with a negative component. Only active
    /// colliders are collected. An entry is marked Scaled when its part has a shape or transform
    /// override.
    /// </summary>
    private static void BuildPartColliderEntries(List<BasePart> parts) {
        s_entriesByComponent.Clear();
        s_usedEntries = 0;
        s_usedComponentLists = 0;
        s_colliderIds.Clear();
        for (int i = 0; i < parts.Count; i++) {
            var part = parts[i];
            if (part == null) continue;
            int component = part.ConnectedComponent;
            if (component < 0) continue;
            var overridable = Find(part);
            var entry = RentEntry();
            entry.Part = part;
            entry.Scaled = overridable != null && overridable.HasCollisionShapeOverride;
            entry.Colliders.Clear();
            part.GetComponentsInChildren<Collider>(false, entry.Colliders);
            List<PartColliderEntry> list;
            if (!s_entriesByComponent.TryGetValue(component, out list)) {
                list = RentComponentList();
                s_entriesByComponent.Add(component, list);
            }
            list.Add(entry);
        }
    }

    /// <summary>
    /// 让有形状覆盖的零件与同一连通分量内其它零件的碰撞体互相忽略；
    /// 不再需要的忽略对恢复碰撞。
    /// </summary>
    private static void RebuildCollisionIgnores(Contraption contraption) {
        // Computes the desired set of ignored pairs, then compares it with the owned set. Owned
        // pairs no longer wanted are switched back to colliding. New wanted pairs are ignored and
        // recorded.
        if (contraption == null) return;
        PruneDestroyedContraptions();
        HashSet<(Collider, Collider)> owned;
        if (!s_ignoreOwnersByContraption.TryGetValue(contraption, out owned)) {
            owned = new HashSet<(Collider, Collider)>();
            s_ignoreOwnersByContraption.Add(contraption, owned);
        }
        var parts = contraption.Parts;
        s_desiredPairBuffer.Clear();
        // If no part has a shape override, the desired set stays empty. Every owned pair is then
        // restored and the contraption's entry is removed.
        if (parts != null && HasAnyShapeOverride(parts)) {
            BuildPartColliderEntries(parts);
            foreach (var entries in s_entriesByComponent.Values) {
                for (int i = 0; i < entries.Count; i++) {
                    var scaled = entries[i];
                    // A reshaped part's colliders are paired with the colliders of every other
                    // part in its component. Two reshaped parts produce the same normalized pair
                    // from both sides, and the hash set keeps only one.
                    if (!scaled.Scaled || scaled.Colliders.Count == 0) continue;
                    for (int j = 0; j < entries.Count; j++) {
                        if (j == i) continue;
                        var others = entries[j].Colliders;
                        for (int a = 0; a < scaled.Colliders.Count; a++) {
                            var first = scaled.Colliders[a];
                            if (first == null) continue;
                            for (int b = 0; b < others.Count; b++) {
                                var second = others[b];
                                if (second == null || first == second) continue;
                                if (PartDynamicCollision.ShouldSkipShapeIgnore(first, second)) continue;
                                s_desiredPairBuffer.Add(MakeColliderPair(first, second));
                            }
                        }
                    }
                }
            }
        }

        s_removePairBuffer.Clear();
        foreach (var pair in owned) {
            if (!s_desiredPairBuffer.Contains(pair)) s_removePairBuffer.Add(pair);
        }
        for (int i = 0; i < s_removePairBuffer.Count; i++) {
            var pair = s_removePairBuffer[i];
            owned.Remove(pair);
            // Destroyed colliders are dropped from the owned set without a physics call.
            if (pair.Item1 != null && pair.Item2 != null) Physics.IgnoreCollision(pair.Item1, pair.Item2, false);
        }
        foreach (var pair in s_desiredPairBuffer) {
            if (owned.Contains(pair) || pair.Item1 == null || pair.Item2 == null) continue;
            // A pair that is already ignored by other code is not taken over. It never enters the
            // owned set, so a later restore cannot re-enable a collision this class did not
            // disable.
            if (Physics.GetIgnoreCollision(pair.Item1, pair.Item2)) continue;
            Physics.IgnoreCollision(pair.Item1, pair.Item2);
            owned.Add(pair);
        }
        if (owned.Count == 0) s_ignoreOwnersByContraption.Remove(contraption);
    }

    /// <summary>
    /// Orders each pair by instance ID. For example, colliders with IDs 40 and 12 always become
    /// (12, 40), so lookups in the hash set do not depend on argument order.
    /// </summary>
    private static (Collider, Collider) MakeColliderPair(Collider first, Collider second) {
        return GetColliderId(first) < GetColliderId(second) ? (first, second) : (second, first);
    }

    /// <summary>
    /// The cache is cleared at the start of each BuildPartColliderEntries call, so it only saves
    /// repeated GetInstanceID calls within one rebuild.
    /// </summary>
    private static int GetColliderId(Collider collider) {
        int id;
        if (!s_colliderIds.TryGetValue(collider, out id)) {
            id = collider.GetInstanceID();
            s_colliderIds[collider] = id;
        }
        return id;
    }

    /// <summary>
    /// Drops dictionary entries whose contraption key now compares equal to null.
    /// </summary>
    private static void PruneDestroyedContraptions() {
        if (s_ignoreOwnersByContraption.Count == 0) return;
        s_deadContraptionBuffer.Clear();
        foreach (var pair in s_ignoreOwnersByContraption) {
            if (pair.Key == null) s_deadContraptionBuffer.Add(pair.Key);
        }
        for (int i = 0; i < s_deadContraptionBuffer.Count; i++) {
            s_ignoreOwnersByContraption.Remove(s_deadContraptionBuffer[i]);
        }
    }

    public static void ApplyTo(BasePart part) {
        var overridable = Find(part);
        if (overridable != null && overridable.HasAny) overridable.Apply(part);
    }

    /// <summary>按存档数据给零件挂上覆盖并立即应用；没有任何覆盖时返回 null。</summary>
    public static PartPhysicsOverride Bind(BasePart part, float mass, int gravity, int drag, float size, float power, float suction, string members = null) {
        // When every numeric field is negative and there is no member string, no component is
        // added and null is returned. A positive gravity or drag value is stored as 1 and zero is
        // stored as 0. For example, gravity 5 becomes forced on.
        if (part == null || (mass < 0f && gravity < 0 && drag < 0 && size < 0f &&
            power < 0f && suction < 0f && string.IsNullOrEmpty(members))) return null;
        var overridable = Ensure(part);
        overridable.DecodeMembers(members);
        overridable.m_massOverride = mass < 0f ? UnsetMass : ClampNoCap(mass, MassMin);
        overridable.m_gravityOverride = gravity < 0 ? Unset : (gravity == 0 ? 0 : 1);
        overridable.m_dragOverride = drag < 0 ? Unset : (drag == 0 ? 0 : 1);
        overridable.m_sizeOverride = size < 0f ? UnsetFloat : ClampNoCap(size, SizeMin);
        overridable.m_powerOverride = power < 0f ? UnsetFloat : ClampNoCap(power, PowerMin);
        overridable.m_suctionOverride = suction < 0f ? UnsetFloat : ClampNoCap(suction, SuctionMin);
        // The try/finally restores the flag even if Apply throws. Otherwise later edits would stop
        // being remembered.
        s_suppressTransformMemory = true;
        try {
            overridable.Apply(part);
        } finally {
            s_suppressTransformMemory = false;
        }
        // Run after Apply, because the decoded data may have switched remote mode on or off.
        RefreshConstructionGridOccupancy(part);
        var rocket = part as Rocket;
        if (rocket != null) rocket.ApplyPowerOverride();
        return overridable;
    }

    public static void AddPartTo(ContraptionDataset dataset, BasePart part) {
        if (dataset == null || part == null) return;
        var overridable = Find(part);
        dataset.AddPart(
            part.m_coordX, part.m_coordY, (int)part.m_partType, part.customPartIndex,
            part.m_gridRotation, part.m_flipped,
            overridable != null ? overridable.m_massOverride : UnsetMass,
            overridable != null ? overridable.m_gravityOverride : Unset,
            overridable != null ? overridable.m_dragOverride : Unset,
            overridable != null ? overridable.m_sizeOverride : UnsetFloat,
            overridable != null ? overridable.m_powerOverride : UnsetFloat,
            overridable != null ? overridable.m_suctionOverride : UnsetFloat,
            overridable != null ? overridable.EncodeMembers() : string.Empty,
            part.LayerIndex);
    }

    /// <summary>
    /// 从存档单元读取覆盖并绑定到零件，同时写回图层。
    /// </summary>
    public static void BindUnit(BasePart part, Innovation.IContraptionDataUnit unit) {
        // Accepts either save-unit type. After binding, the unit's layer is written to the part
        // and the grid occupancy is refreshed again, because the occupied cell includes the layer
        // index.
        if (part == null || unit == null) return;
        var dataset = unit as ContraptionDataset.ContraptionDatasetUnit;
        if (dataset != null) Bind(part, dataset.mass, dataset.gravity, dataset.drag, dataset.scale, dataset.power, dataset.suction, dataset.members);
        else {
            var content = unit as INContraptionData.Unit;
            if (content != null) Bind(part, content.Mass, content.Gravity, content.Drag, content.Size, content.Power, content.Suction, content.Members);
        }
        part.LayerIndex = unit.Layer;
        part.RefreshPhysicsLayer();
        RefreshConstructionGridOccupancy(part);
    }

    /// <summary>
    /// 把零件上的覆盖写入存档单元。
    /// </summary>
    public static void CopyToUnit(INContraptionData.Unit unit, BasePart part) {
        // A part without the component writes the same sentinels Bind treats as unset, and an
        // empty member string.
        if (unit == null || part == null) return;
        var overridable = Find(part);
        unit.Mass = overridable != null ? overridable.m_massOverride : UnsetMass;
        unit.Gravity = overridable != null ? overridable.m_gravityOverride : Unset;
        unit.Drag = overridable != null ? overridable.m_dragOverride : Unset;
        unit.Size = overridable != null ? overridable.m_sizeOverride : UnsetFloat;
        unit.Power = overridable != null ? overridable.m_powerOverride : UnsetFloat;
        unit.Suction = overridable != null ? overridable.m_suctionOverride : UnsetFloat;
        unit.Members = overridable != null ? overridable.EncodeMembers() : string.Empty;
        unit.Layer = part.LayerIndex;
    }

    /// <summary>
    /// 首次调用时记录零件的游戏默认值（质量、缩放、刚体、力、弹簧、磁铁等）。
    /// </summary>
    public void CaptureDefault(BasePart part) {
        if (part == null) return;
        // Set again on every call, unlike the captured defaults, so it follows a Spring child that
        // appears later.
        m_powerScaleIsSpring = part.GetComponentInChildren<Spring>(true) != null;
        if (!m_defaultCaptured) {
            m_defaultMass = part.m_mass;
            m_defaultCaptured = true;
        }
        if (!m_scaleCaptured) {
            m_defaultScale = part.transform.localScale;
            m_scaleCaptured = true;
        }
        var body = part.rigidbody;
        if (!m_rigidbodyCaptured && body != null) {
            m_defaultUseGravity = body.useGravity;
            m_defaultDrag = body.drag;
            m_rigidbodyCaptured = true;
        }
        float detectedForce;
        if (!m_forceCaptured && TryGetForce(part, out detectedForce)) {
            m_defaultForce = detectedForce;
            m_forceCaptured = true;
        }
        if (!m_stickinessCaptured && part is StickyWheel sticky) {
            m_defaultStickiness = sticky.m_stickiness;
            m_stickinessCaptured = true;
        }
        if (!m_propellerForceCaptured) {
            if (m_propeller == null) m_propeller = part.GetComponentInChildren<FanPropeller>(true);
            if (m_propeller != null) {
                m_defaultPropellerForce = m_propeller.m_force;
                m_propellerForceCaptured = true;
            }
        }
        if (!m_springCaptured) {
            if (m_spring == null) m_spring = part.GetComponentInChildren<Spring>(true);
            if (m_spring != null) {
                m_defaultSpringStiffness = m_spring.m_stiffness;
                m_defaultSpringDamping = m_spring.m_damping;
                m_springCaptured = true;
            }
        }
        if (!m_magnetCaptured) {
            if (m_magnet == null) m_magnet = part.GetComponentInChildren<SuperMagnet>(true);
            // RecaptureMagnetDefaults also caches the magnet and sets m_magnetCaptured.
            if (m_magnet != null) RecaptureMagnetDefaults(m_magnet);
        }
    }

    public void SetMass(BasePart part, float value) {
        CaptureDefault(part);
        value = ClampNoCap(value, MassMin);
        // A value matching the captured default clears the override. For example, with a default
        // of 2, entering 2 removes it, and entering 0.001 is clamped up to 0.01.
        m_massOverride = Mathf.Approximately(value, m_defaultMass) ? UnsetMass : value;
    }

    /// <summary>
    /// 输入框：解析玩家输入并写入质量，格式不对时返回 false。
    /// </summary>
    public bool SetMassFromInput(BasePart part, string text) {
        CaptureDefault(part);
        float value;
        if (!TryParseInput(text, out value)) return false;
        SetMass(part, value);
        return true;
    }

    /// <summary>
    /// 钳制到 [<paramref name="min"/>, <see cref="NoCapLimit"/>]；NaN / Infinity 返回 <paramref name="min"/>。
    /// </summary>
    public static float ClampNoCap(float value, float min) {
        // For example, NaN with min 0.05 gives 0.05, and 3e9 gives 1e9.
        if (float.IsNaN(value) || float.IsInfinity(value)) return min;
        if (value < min) return min;
        return value > NoCapLimit ? NoCapLimit : value;
    }

    public static float ClampOffset(float value) {
        if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
        return Mathf.Clamp(value, -NoCapLimit, NoCapLimit);
    }

    /// <summary>
    /// 输入框解析：只接受可选的前导负号、数字与至多一个小数点。
    /// </summary>
    public static bool TryParseInput(string text, out float value) {
        // Rejects anything but digits, one '.', and a '-' in the first position. "-1.5" and ".5"
        // pass, while "1-2", "1..2", "1e5", "-" and "." fail. The final TryParse uses the
        // invariant culture, so a comma is never a decimal mark.
        value = 0f;
        if (string.IsNullOrEmpty(text)) return false;
        if (text == "-" || text == ".") return false;
        int dots = 0;
        for (int i = 0; i < text.Length; i++) {
            char symbol = text[i];
            if (symbol == '-') {
                if (i != 0) return false;
            } else if (symbol == '.') {
                dots++;
                if (dots > 1) return false;
            } else if (symbol < '0' || symbol > '9') {
                return false;
            }
        }
        if (!float.TryParse(text, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out value)) return false;
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Turning gravity on returns to the game default, and turning it off forces it off. This
    /// setter never stores the forced-on value 1; only Bind can produce that.
    /// </summary>
    public void SetGravity(BasePart part, bool on) {
        CaptureDefault(part);
        m_gravityOverride = on ? Unset : 0;
    }

    public void SetDrag(BasePart part, bool on) {
        CaptureDefault(part);
        m_dragOverride = on ? Unset : 0;
    }

    public void SetSize(BasePart part, float value) {
        if (IsSizeLocked(part)) return;
        CaptureDefault(part);
        value = ClampNoCap(value, SizeMin);
        // A multiplier of 1 clears the override. The stretch setters below store exactly 1 instead
        // of a nearby value for the same reason.
        m_sizeOverride = Mathf.Approximately(value, 1f) ? UnsetFloat : value;
    }

    public void SetStretchX(BasePart part, float value) {
        if (IsSizeLocked(part)) return;
        CaptureDefault(part);
        value = ClampNoCap(value, SizeMin);
        m_stretchX = Mathf.Approximately(value, 1f) ? 1f : value;
    }

    public void SetStretchY(BasePart part, float value) {
        if (IsSizeLocked(part)) return;
        CaptureDefault(part);
        value = ClampNoCap(value, SizeMin);
        m_stretchY = Mathf.Approximately(value, 1f) ? 1f : value;
    }

    /// <summary>逐件「轮子大小」只对越野轮可用。</summary>
    public static bool IsWheelScaleAvailable(BasePart part) {
        return part != null && part is OffRoadWheel;
    }

    public bool HasWheelScale {
        get { return m_wheelScale >= 0f; }
    }

    /// <summary>未设置逐件值时跟随全局设置。</summary>
    public float WheelScale {
        // While a part has no value of its own, it reads the global setting live, so changing the
        // global setting resizes every wheel that has no per-part value.
        get { return HasWheelScale ? m_wheelScale : INSettings.GetFloat(INFeature.OffRoadWheelScale); }
    }

    public void SetWheelScale(BasePart part, float value) {
        if (!IsWheelScaleAvailable(part)) return;
        m_wheelScale = ClampNoCap(value, SizeMin);
        ApplyWheelScale(part);
    }

    /// <summary>
    /// 把旧格式的尺寸 / 拉伸覆盖折算为逐件「轮子大小」，只会折算一次。
    /// </summary>
    private bool MigrateLegacyWheelScale(BasePart part) {
        // Only size-locked wheels without their own wheel scale are converted. The old stretch
        // pair becomes its geometric mean. For example, size 1.2, stretch 2 by 0.5 (mean 1) and a
        // global scale of 1.5 give 1.8. After this the wheel has its own scale, so the conversion
        // does not repeat.
        if (!IsSizeLocked(part) || HasWheelScale) return false;

        bool hasLegacySize = HasSize;
        bool hasLegacyStretch = HasStretch;
        if (!hasLegacySize && !hasLegacyStretch) return false;

        float legacySize = hasLegacySize ? m_sizeOverride : 1f;
        float legacyStretch = hasLegacyStretch ? Mathf.Sqrt(Mathf.Max(0.0001f, m_stretchX * m_stretchY)) : 1f;
        float wheelBase = INSettings.GetFloat(INFeature.OffRoadWheelScale);
        m_wheelScale = ClampNoCap(wheelBase * legacySize * legacyStretch, SizeMin);

        Debug.Log("[大轮] 旧格式的尺寸已折算为逐件「轮子大小」(新格式 @wheelScale=" + m_wheelScale.ToString(OffsetFormat, CultureInfo.InvariantCulture) +
            ")：大小=" + legacySize.ToString(OffsetFormat, CultureInfo.InvariantCulture) +
            "，拉伸=" + m_stretchX.ToString(OffsetFormat, CultureInfo.InvariantCulture) + "×" + m_stretchY.ToString(OffsetFormat, CultureInfo.InvariantCulture) +
            "，全局=" + wheelBase.ToString(OffsetFormat, CultureInfo.InvariantCulture) + "（零件 " + (part != null ? part.name : "?") + "）");
        return true;
    }

    public void ApplyWheelScale(BasePart part) {
        if (!IsWheelScaleAvailable(part)) return;
        var wheel = part as OffRoadWheel;
        if (wheel != null) wheel.ApplyScale(WheelScale);
    }

    public bool HasStretch {
        get {
            return !Mathf.Approximately(m_stretchX, 1f) ||
                !Mathf.Approximately(m_stretchY, 1f);
        }
    }

    public float StretchX { get { return m_stretchX; } }

    public float StretchY { get { return m_stretchY; } }

    public bool SetSizeFromInput(BasePart part, string text) {
        CaptureDefault(part);
        float value;
        if (!TryParseInput(text, out value)) return false;
        SetSize(part, value);
        return true;
    }

    public void SetPower(BasePart part, float value) {
        CaptureDefault(part);
        value = ClampNoCap(value, PowerMin);
        m_powerOverride = Mathf.Approximately(value, 1f) ? UnsetFloat : value;
        if (part != null) ApplySpringForce(part);
    }

    public bool SetPowerFromInput(BasePart part, string text) {
        CaptureDefault(part);
        float value;
        if (!TryParseInput(text, out value)) return false;
        SetPower(part, value);
        return true;
    }

    public void SetSuction(BasePart part, float value) {
        CaptureDefault(part);
        value = ClampNoCap(value, SuctionMin);
        m_suctionOverride = Mathf.Approximately(value, 1f) ? UnsetFloat : value;
        if (part != null) ApplyMagnetForce(part);
    }

    public bool SetSuctionFromInput(BasePart part, string text) {
        CaptureDefault(part);
        float value;
        if (!TryParseInput(text, out value)) return false;
        SetSuction(part, value);
        return true;
    }

    private static bool ShouldRememberTransform {
        get { return !s_suppressTransformMemory && !s_suppressGestureMemory; }
    }

    /// <summary>
    /// Reports an edit to HintPartMemory unless a load or gesture has suppressed edit memory.
    /// </summary>
    private static void RememberEdited(BasePart part) {
        if (!ShouldRememberTransform) return;
        HintPartMemory.NotifyEdited(part);
    }

    public bool HasTransformOverride {
        get { return m_offsetX != 0f || m_offsetY != 0f || m_rotZ != 0f || m_layer != 0; }
    }

    /// <summary>
    /// Also covers size, stretch, wheel scale and frame shape, so a reshaped part makes Update
    /// rebuild collision ignores even when it has not moved.
    /// </summary>
    public bool HasCollisionShapeOverride {
        get {
            return m_offsetX != 0f || m_offsetY != 0f || m_rotZ != 0f || HasSize || HasStretch ||
                HasWheelScale || m_frameShape != FrameShapeSquare;
        }
    }

    /// <summary>游戏改写零件朝向后记录新朝向，再叠加本组件的额外旋转。</summary>
    public static void NotifyGameRotation(BasePart part) {
        // Called after the game itself rotates a part. The new rotation becomes the base, and the
        // extra Z rotation is applied on top of it.
        if (part == null) return;
        var overridable = Find(part);
        if (overridable == null) return;
        overridable.m_gameOrientation = part.transform.localRotation;
        overridable.ApplyRotationOnly(part);
    }

    private void ApplyRotationOnly(BasePart part) {
        // The extra rotation is applied in the parent's local frame, on the left of the game
        // orientation. For example, 30 degrees turns the part 30 degrees about local Z from
        // wherever the game placed it.
        if (m_rotZ != 0f) part.transform.localRotation = Quaternion.Euler(0f, 0f, m_rotZ) * m_gameOrientation;
        else part.transform.localRotation = m_gameOrientation;
        m_rotationApplied = true;
    }

    public void SetOffsetX(BasePart part, float value) {
        m_offsetX = ClampOffset(value);
        ApplyTransformOverride(part);
        RememberEdited(part);
    }

    public void SetOffsetY(BasePart part, float value) {
        m_offsetY = ClampOffset(value);
        ApplyTransformOverride(part);
        RememberEdited(part);
    }

    /// <summary>
    /// A remote part frees its cell only if it is the registered occupant. A grid part takes the
    /// cell only if it is empty, so another part's registration is never overwritten.
    /// </summary>
    private static void SetConstructionGridOccupancy(BasePart part, bool remote) {
        if (part == null || part.contraption == null) return;
        var occupant = part.contraption.FindPartAt(part.m_coordX, part.m_coordY, part.GenerationIndex, part.LayerIndex);
        if (remote) {
            if (occupant == part)
                part.contraption.SetPartMap(part.m_coordX, part.m_coordY, part.GenerationIndex, part.LayerIndex, null);
        } else if (occupant == null) {
            part.contraption.SetPartMap(part.m_coordX, part.m_coordY, part.GenerationIndex, part.LayerIndex, part);
        }
    }

    internal static void RefreshConstructionGridOccupancy(BasePart part) {
        if (part == null) return;
        SetConstructionGridOccupancy(part, IsRemoteMode(part));
    }

    /// <summary>远程模式下按本地坐标直接摆放零件。</summary>
    public void SetRemotePlacement(BasePart part, float localX, float localY) {
        if (!IsRemoteMode(part)) return;
        SetConstructionGridOccupancy(part, true);
        // Converts the desired local point into an offset from the logical cell. For example, a
        // part at (3,4) placed at x = 5.25 gets an X offset of 2.25.
        m_offsetX = ClampOffset(localX - part.m_coordX);
        m_offsetY = ClampOffset(localY - part.m_coordY);
        ApplyTransformOverride(part);
    }

    public void SetRotationZ(BasePart part, float value) {
        // DeltaAngle wraps into -180..180. For example, 270 becomes -90 and 370 becomes 10.
        m_rotZ = Mathf.DeltaAngle(0f, value);
        ApplyTransformOverride(part);
        RememberEdited(part);
    }

    public void SetLayer(BasePart part, float value) {
        // Rounds and clamps. For example, 2.6 gives layer 3 and 80 gives 50.
        m_layer = Mathf.Clamp(Mathf.RoundToInt(value), -LayerMax, LayerMax);
        ApplyTransformOverride(part);
        RememberEdited(part);
    }

    public float OffsetX { get { return m_offsetX; } }

    public float OffsetY { get { return m_offsetY; } }

    public float RotationZ { get { return m_rotZ; } }

    public int Layer { get { return m_layer; } }

    /// <summary>偏移后零件实际落在的格子。</summary>
    internal static void GetOffsetCell(BasePart part, out int x, out int y) {
        x = part.m_coordX;
        y = part.m_coordY;
        var overridable = Find(part);
        if (overridable == null) return;
        // For example, a part at (3,4) with an offset of (0.6, -0.4) lands in cell (4,4).
        x = Mathf.RoundToInt(part.m_coordX + overridable.m_offsetX);
        y = Mathf.RoundToInt(part.m_coordY + overridable.m_offsetY);
    }

    /// <summary>把位置、缩放、拉伸、旋转与轮子大小覆盖写到零件的 Transform 上。</summary>
    internal void ApplyTransformOverride(BasePart part) {
        if (part == null || part.transform == null) return;
        // Position is written when there is an override, or when one was written earlier, so that
        // clearing the offsets moves the part back.
        if (HasTransformOverride || m_placementApplied) ApplyLocalPosition(part);
        // Size-locked wheels first convert any old size or stretch, then have both cleared and get
        // their default scale back. Their size comes only from ApplyWheelScale at the end.
        if (IsSizeLocked(part)) {
            MigrateLegacyWheelScale(part);
            m_sizeOverride = UnsetFloat;
            m_stretchX = 1f;
            m_stretchY = 1f;
            if (m_scaleCaptured && part.transform.localScale != m_defaultScale) part.transform.localScale = m_defaultScale;
        }
        // Size scales all axes, while stretch scales only X or Y. For example, a default scale of
        // 1, size 2 and stretch X 1.5 give a scale of (3, 2, 2). The scale is set before the
        // inertia compensation, which reads it.
        if (m_scaleCaptured && (HasSize || HasStretch)) {
            float size = HasSize ? m_sizeOverride : 1f;
            transform.localScale = new Vector3(m_defaultScale.x * size * m_stretchX,
                m_defaultScale.y * size * m_stretchY, m_defaultScale.z * size);
            ApplyInertiaCompensation(part);
        }
        // Fired on every apply once the default scale has been captured, even when the scale did
        // not change.
        if (m_scaleCaptured) ScaleApplied?.Invoke(part);
        CaptureNonUniformColliders(part);
        ApplyNonUniformColliderCompensation(1f);
        // Written only when there is an extra rotation, or when one was written earlier so it can
        // be removed. An untouched part keeps whatever rotation the game gives it.
        if (m_rotZ != 0f || m_rotationApplied) {
            if (IsRunning(part)) s_runtimeRotationWrites++;
            ApplyRotationOnly(part);
        }
        ApplyWheelScale(part);
    }

    internal static Vector3 ComputeLocalPosition(BasePart part, float offsetX, float offsetY, int layer = 0) {
        // The Z value is -0.1 plus the part's own Z offset, plus a small bias from its cell, minus
        // 0.01 per override layer, minus the layer depth shift. For example, cell (3,2) gives a
        // bias of -(3+4)/100000 = -0.00007, so parts at different cells do not share exactly the
        // same depth.
        float depthBias = -(part.m_coordX + 2 * part.m_coordY) / 100000f;
        return new Vector3(part.m_coordX + offsetX, part.m_coordY + offsetY,
            -0.1f + part.m_ZOffset + depthBias - layer * LayerStep - ContraptionLayer.GetDepthShift(part));
    }

    public static Vector3 ComputeBaseLocalPosition(BasePart part) {
        return ComputeLocalPosition(part, 0f, 0f, 0);
    }

    internal void ApplyLocalPosition(BasePart part) {
        part.transform.localPosition = ComputeLocalPosition(part, m_offsetX, m_offsetY, m_layer);
        m_placementApplied = true;
    }

    public static void ApplyPlacement(BasePart part) {
        if (part == null) return;
        var overridable = Find(part);
        if (overridable != null) overridable.ApplyTransformOverride(part);
    }

    public static void ReapplyTransformOverride(BasePart part) {
        ApplyPlacement(part);
    }

    /// <summary>
    /// Returns the part to its base position and to the game orientation, if a rotation had been
    /// written. Offsets, rotation, layer and stretch are cleared, and the sphere and capsule
    /// colliders are switched back.
    /// </summary>
    public void ResetTransformOverride(BasePart part) {
        if (part != null && part.transform != null) {
            part.transform.localPosition = ComputeBaseLocalPosition(part);
            if (m_rotationApplied) part.transform.localRotation = m_gameOrientation;
        }
        m_offsetX = 0f;
        m_offsetY = 0f;
        m_rotZ = 0f;
        m_layer = 0;
        m_placementApplied = false;
        m_rotationApplied = false;
        m_stretchX = 1f;
        m_stretchY = 1f;
        ApplyNonUniformColliderCompensation(1f);
    }

    public static int RuntimeRotationWriteBlocked {
        get { return s_runtimeRotationWrites; }
    }

    private static bool IsRunning(BasePart part) {
        return part != null && part.contraption != null && part.contraption.IsRunning;
    }

    private void CaptureNonUniformColliders(BasePart part) {
        // Captured once, including inactive children. The radius, height and center stored here
        // are the values that RestoreColliderShape later writes back.
        if (m_nonUniformColliders != null || part == null) return;
        m_nonUniformColliders = new List<NonUniformColliderInfo>();
        foreach (var collider in part.GetComponentsInChildren<Collider>(true)) {
            var sphere = collider as SphereCollider;
            var capsule = collider as CapsuleCollider;
            if (sphere != null) {
                m_nonUniformColliders.Add(new NonUniformColliderInfo {
                    sphere = sphere, radius = sphere.radius, center = sphere.center
                });
            } else if (capsule != null) {
                m_nonUniformColliders.Add(new NonUniformColliderInfo {
                    capsule = capsule, radius = capsule.radius, height = capsule.height, center = capsule.center
                });
            }
        }
    }

    /// <summary>
    /// 拉伸后球形 / 胶囊碰撞体改用凸网格碰撞体；无拉伸时恢复原碰撞体。
    /// </summary>
    private void ApplyNonUniformColliderCompensation(float stretchScale) {
        if (m_nonUniformColliders == null) return;
        // All callers pass 1, so the choice depends on stretch. Sphere and capsule colliders
        // cannot follow a non-uniform scale, so a stretched part swaps them for a convex mesh
        // collider, which does follow the transform's scale. Without stretch the primitives are
        // enabled again.
        bool uniform = Mathf.Approximately(stretchScale, 1f) && !HasStretch;
        for (int i = 0; i < m_nonUniformColliders.Count; i++) {
            var info = m_nonUniformColliders[i];
            Collider collider = info.sphere != null ? (Collider)info.sphere : info.capsule;
            if (collider == null || collider.gameObject == null) continue;
            if (uniform) {
                if (info.usesEllipse) SetEllipseActive(info, false);
                RestoreColliderShape(info);
            } else if (!CanBecomeEllipse(collider.gameObject)) {
                RestoreColliderShape(info);
            } else {
                SetEllipseActive(info, true);
                RestoreColliderShape(info);
            }
        }
    }

    private void SetEllipseActive(NonUniformColliderInfo info, bool active) {
        Collider collider = info.sphere != null ? (Collider)info.sphere : info.capsule;
        if (collider == null) return;
        if (active) {
            Mesh mesh = GetEllipseMesh(info.sphere != null ? info.sphere.radius : info.capsule.radius, info.center);
            // Reuses a MeshCollider already on the object that carries the same shared mesh, and
            // disables any further ones. A new collider is added only when none is found. Trigger
            // flag and physics material are copied from the original collider.
            if (info.ellipse == null) {
                var existing = collider.gameObject.GetComponents<MeshCollider>();
                for (int i = 0; i < existing.Length; i++) {
                    if (existing[i] == null || existing[i].sharedMesh != mesh) continue;
                    if (info.ellipse == null) info.ellipse = existing[i];
                    else existing[i].enabled = false;
                }
                if (info.ellipse == null) info.ellipse = collider.gameObject.AddComponent<MeshCollider>();
                info.ellipse.isTrigger = collider.isTrigger;
                info.ellipse.sharedMaterial = collider.sharedMaterial;
            }
            info.ellipse.sharedMesh = mesh;
            info.ellipse.convex = true;
            info.ellipse.enabled = true;
            // The primitive is disabled and not removed, so switching back needs only enabling it
            // again, with its captured shape.
            collider.enabled = false;
            info.usesEllipse = true;
            return;
        }
        if (info.ellipse != null) info.ellipse.enabled = false;
        collider.enabled = true;
        info.usesEllipse = false;
    }

    private void RestoreColliderShape(NonUniformColliderInfo info) {
        // Off-road wheels manage their own collider size through ApplyScale, so the captured
        // radius is not written back for them.
        if (m_part is OffRoadWheel) return;
        if (info.sphere != null) {
            info.sphere.radius = info.radius;
            return;
        }
        if (info.capsule != null) {
            info.capsule.radius = info.radius;
            info.capsule.height = info.height;
        }
    }

    private static bool CanBecomeEllipse(GameObject gameObject) {
        return true;
    }

    private static Mesh GetEllipseMesh(float radius, Vector3 center) {
        // For example, radius 0.5 and center (0, 0.25, 0) give the key "500_0_250_0". A cached
        // mesh that has been destroyed is rebuilt.
        string key = Mathf.RoundToInt(radius * 1000f) + "_" + Mathf.RoundToInt(center.x * 1000f) + "_" +
            Mathf.RoundToInt(center.y * 1000f) + "_" + Mathf.RoundToInt(center.z * 1000f);
        Mesh mesh;
        if (s_ellipseMeshCache.TryGetValue(key, out mesh) && mesh != null) return mesh;
        mesh = BuildSphereMesh(radius, center);
        s_ellipseMeshCache[key] = mesh;
        return mesh;
    }

    private static Mesh BuildSphereMesh(float radius, Vector3 center) {
        int segments = EllipseSegments;
        int rings = EllipseRings;
        // The mesh is a UV sphere: 13 rings of 25 vertices, 325 in all, with the first and last
        // column at the same position so the UVs can wrap. There are 12 × 24 quads of two
        // triangles each, 1728 indices.
        int vertexCount = (rings + 1) * (segments + 1);
        var vertices = new Vector3[vertexCount];
        var normals = new Vector3[vertexCount];
        var uvs = new Vector2[vertexCount];
        for (int ring = 0; ring <= rings; ring++) {
            float theta = Mathf.PI * ring / rings;
            float cosTheta = Mathf.Cos(theta);
            float sinTheta = Mathf.Sin(theta);
            for (int segment = 0; segment <= segments; segment++) {
                float phi = 2f * Mathf.PI * segment / segments;
                var normal = new Vector3(sinTheta * Mathf.Cos(phi), sinTheta * Mathf.Sin(phi), cosTheta);
                int index = ring * (segments + 1) + segment;
                vertices[index] = normal * radius + center;
                normals[index] = normal;
                uvs[index] = new Vector2((float)segment / segments, (float)ring / rings);
            }
        }
        var triangles = new int[rings * segments * 6];
        int t = 0;
        for (int ring = 0; ring < rings; ring++) {
            for (int segment = 0; segment < segments; segment++) {
                int current = ring * (segments + 1) + segment;
                int next = current + segments + 1;
                triangles[t++] = current;
                triangles[t++] = next;
                triangles[t++] = current + 1;
                triangles[t++] = current + 1;
                triangles[t++] = next;
                triangles[t++] = next + 1;
            }
        }
        var mesh = new Mesh {
            name = "PartEllipseCollider",
            hideFlags = HideFlags.HideAndDontSave,
            vertices = vertices,
            normals = normals,
            uv = uvs,
            triangles = triangles
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// 清除所有覆盖并把零件恢复为记录的游戏默认状态。
    /// </summary>
    public void ResetAll(BasePart part) {
        // Defaults are captured before anything is cleared, so a part reset before any apply still
        // restores its real values. If the part is null, only the fields are cleared. Otherwise
        // the defaults are written to the part, its rigidbody and its behaviours, and collision
        // ignores are rebuilt.
        CaptureDefault(part);
        ResetMemberOverrides(part);
        m_massOverride = UnsetMass;
        m_gravityOverride = Unset;
        m_dragOverride = Unset;
        m_sizeOverride = UnsetFloat;
        m_powerOverride = UnsetFloat;
        m_suctionOverride = UnsetFloat;
        m_wheelScale = UnsetFloat;
        m_dockMerge = true;
        m_frameShape = FrameShapeSquare;
        m_remoteLink = false;
        m_remoteLinkCells = string.Empty;
        m_remoteLinksResolved = true;
        if (m_remoteLinkParts != null) m_remoteLinkParts.Clear();
        if (m_remoteLinkSlots != null) m_remoteLinkSlots.Clear();
        if (part == null) return;
        part.m_mass = m_defaultMass;
        if (m_scaleCaptured) {
            part.transform.localScale = m_defaultScale;
            ScaleApplied?.Invoke(part);
        }
        if (m_forceCaptured) SetForce(part, m_defaultForce);
        if (m_stickinessCaptured && part is StickyWheel sticky) sticky.m_stickiness = m_defaultStickiness;
        ApplyPropellerPower(part);
        ApplySpringForce(part);
        ApplyMagnetForce(part);
        ResetTransformOverride(part);
        ApplyWheelScale(part);
        ShapeApplied?.Invoke(part);
        // The part is forgotten by HintPartMemory unless edit memory is suppressed, as it is while
        // Bind loads a part.
        if (!s_suppressTransformMemory) HintPartMemory.Forget(part);
        var body = part.rigidbody;
        if (body != null) ApplyToRigidbody(body, m_defaultMass, m_defaultUseGravity, m_defaultDrag);
        RefreshCollisionIgnores();
    }

    /// <summary>把全部覆盖写到零件及其刚体上。</summary>
    public void Apply(BasePart part) {
        // Defaults are captured first, so every multiplier applies to the game's own value. Scale
        // is first set uniformly from size and then completed with stretch by
        // ApplyTransformOverride. The rigidbody is written last, with the mass chosen above.
        // Inertia compensation runs again after that, because writing the mass can change the
        // body's inertia.
        if (part == null) return;
        CaptureDefault(part);
        part.m_mass = HasMass ? m_massOverride : m_defaultMass;
        if (m_scaleCaptured) part.transform.localScale = HasSize ? m_defaultScale * m_sizeOverride : m_defaultScale;
        if (m_forceCaptured) SetForce(part, HasPower ? m_defaultForce * m_powerOverride : m_defaultForce);
        if (m_stickinessCaptured && part is StickyWheel sticky)
            sticky.m_stickiness = HasSuction ? m_defaultStickiness * m_suctionOverride : m_defaultStickiness;
        ApplyPropellerPower(part);
        ApplySpringForce(part);
        ApplyMagnetForce(part);
        ApplyMemberOverrides(part);
        ApplyTransformOverride(part);
        RefreshCollisionIgnores();
        var body = part.rigidbody;
        if (body == null) return;
        // An active drag override uses DefaultDrag (0.2) when its value is nonzero and 0 when it
        // is zero. Without an override, the drag captured from the body is used.
        ApplyToRigidbody(body, part.m_mass,
            HasGravity ? m_gravityOverride != 0 : m_defaultUseGravity,
            HasDrag ? (m_dragOverride != 0 ? DefaultDrag : 0f) : m_defaultDrag);
        ApplyInertiaCompensation(part);
    }

    /// <summary>非弹簧零件的动力倍率；没有覆盖时为 1。</summary>
    public static float GetPowerScale(BasePart part) {
        if (part == null) return 1f;
        var overridable = Find(part);
        // m_powerScaleIsSpring decides which of the two scale getters reports the multiplier, so
        // for a given part at most one of them returns something other than 1.
        if (overridable == null || overridable.m_powerScaleIsSpring || !overridable.HasPower) return 1f;
        return overridable.m_powerOverride;
    }

    /// <summary>弹簧零件的动力倍率；没有覆盖时为 1。</summary>
    public static float GetSpringScale(BasePart part) {
        if (part == null) return 1f;
        var overridable = Find(part);
        if (overridable == null || !overridable.m_powerScaleIsSpring || !overridable.HasPower) return 1f;
        return overridable.m_powerOverride;
    }

    private void ApplyPropellerPower(BasePart part) {
        if (m_propeller == null) m_propeller = part.GetComponentInChildren<FanPropeller>(true);
        if (m_propeller != null) m_propeller.m_force = m_defaultPropellerForce;
    }

    private void ApplySpringForce(BasePart part) {
        if (m_spring == null) m_spring = part.GetComponentInChildren<Spring>(true);
        if (m_spring != null) {
            m_spring.m_stiffness = m_defaultSpringStiffness;
            m_spring.m_damping = m_defaultSpringDamping;
        }
    }

    internal void ApplyMagnetForce(BasePart part) {
        if (part == null) return;
        if (m_magnet == null) m_magnet = part.GetComponentInChildren<SuperMagnet>(true);
        if (m_magnet == null) return;
        if (!m_magnetCaptured) RecaptureMagnetDefaults(m_magnet);
        // Radius and both speed limits share one multiplier. For example, suction 0.5 on a radius
        // of 4 gives 2. Because SuctionMin is 0, suction 0 makes the radius and speeds 0.
        float scale = HasSuction ? m_suctionOverride : 1f;
        m_magnet.m_radius = m_defaultMagnetRadius * scale;
        m_magnet.m_speedMin = m_defaultMagnetSpeedMin * scale;
        m_magnet.m_speedMax = m_defaultMagnetSpeedMax * scale;
    }

    /// <summary>记录磁铁当前的半径与速度范围作为默认值。</summary>
    internal void RecaptureMagnetDefaults(SuperMagnet magnet) {
        if (magnet == null) return;
        m_magnet = magnet;
        m_defaultMagnetRadius = magnet.m_radius;
        m_defaultMagnetSpeedMin = magnet.m_speedMin;
        m_defaultMagnetSpeedMax = magnet.m_speedMax;
        m_magnetCaptured = true;
    }

    /// <summary>
    /// Stretch counts as shrinking only when both axes are below 1. For example, 0.8 by 1.2 is not
    /// compensated.
    /// </summary>
    private bool IsShrunkByOverride() {
        if (HasSize && m_sizeOverride < 1f) return true;
        return HasStretch && m_stretchX < 1f && m_stretchY < 1f;
    }

    /// <summary>
    /// 零件被缩小时保留未缩放时的惯性张量。
    /// </summary>
    private void ApplyInertiaCompensation(BasePart part) {
        // Any early exit also clears the cached mass, so the next qualifying call recomputes
        // instead of trusting an old tensor.
        if (!KeepUnscaledInertia || part == null || !m_scaleCaptured || part.transform == null || !IsShrunkByOverride()) {
            m_compensatedMass = float.NaN;
            return;
        }
        var body = part.rigidbody;
        if (body == null) return;
        Vector3 scale = part.transform.localScale;
        if (Mathf.Approximately(scale.x, m_defaultScale.x) && Mathf.Approximately(scale.y, m_defaultScale.y) &&
            Mathf.Approximately(scale.z, m_defaultScale.z)) {
            m_compensatedMass = float.NaN;
            return;
        }
        // Skips the work when the mass and tensor still match what was last written, because each
        // recompute forces two full transform syncs.
        if (!float.IsNaN(m_compensatedMass) && Mathf.Approximately(m_compensatedMass, body.mass) && IsCompensatedInertia(body)) return;
        try {
            // The body is briefly returned to its default scale and synced so that the physics
            // engine recomputes the unscaled center of mass and tensor. The real scale is then
            // restored and the unscaled tensor is written back over the smaller one. If anything
            // throws, the scale is still restored and the cache is cleared.
            part.transform.localScale = m_defaultScale;
            Physics.SyncTransforms();
            body.ResetCenterOfMass();
            body.ResetInertiaTensor();
            Vector3 inertia = body.inertiaTensor;
            Quaternion inertiaRotation = body.inertiaTensorRotation;
            part.transform.localScale = scale;
            Physics.SyncTransforms();
            body.inertiaTensor = inertia;
            body.inertiaTensorRotation = inertiaRotation;
            m_compensatedInertia = inertia;
            m_compensatedInertiaRotation = inertiaRotation;
            m_compensatedMass = body.mass;
        } catch (Exception) {
            part.transform.localScale = scale;
            m_compensatedMass = float.NaN;
        }
    }

    private bool IsCompensatedInertia(Rigidbody rigidbody) {
        Vector3 current = rigidbody.inertiaTensor;
        Vector3 expected = m_compensatedInertia;
        // The tolerance is 0.1% of the largest component, but at least 1e-6. For example, an
        // expected tensor of (2, 0.5, 1) allows 0.002 on each axis. The rotation must also match,
        // with a dot product of at least 0.9999 in absolute value.
        float tolerance = Mathf.Max(Mathf.Max(Mathf.Abs(expected.x), Mathf.Max(Mathf.Abs(expected.y), Mathf.Abs(expected.z))) * 0.001f, 1e-6f);
        if (Mathf.Abs(current.x - expected.x) > tolerance || Mathf.Abs(current.y - expected.y) > tolerance ||
            Mathf.Abs(current.z - expected.z) > tolerance) return false;
        return Mathf.Abs(Quaternion.Dot(rigidbody.inertiaTensorRotation, m_compensatedInertiaRotation)) >= 0.9999f;
    }

    internal static void RefreshInertiaIfDegenerate(BasePart part) {
        if (part == null) return;
        var body = part.rigidbody;
        if (body == null || body.isKinematic) return;
        // Resets the tensor of a non-kinematic body whose Z inertia is near zero, for example
        // after a scale change has flattened it.
        if (body.inertiaTensor.z > 1e-6f) return;
        body.ResetInertiaTensor();
    }

    private static void ApplyToRigidbody(Rigidbody rigidbody, float mass, bool useGravity, float drag) {
        rigidbody.mass = mass;
        rigidbody.useGravity = useGravity;
        rigidbody.drag = drag;
    }

    public void GetOuterBoxLocal(BasePart part, out float minX, out float maxX, out float minY, out float maxY) {
        GetOuterBoxLocal(part, HasSize ? m_sizeOverride : 1f, m_stretchX, m_stretchY, out minX, out maxX, out minY, out maxY);
    }

    public static void GetOuterBoxLocalWithDefaults(BasePart part, out float minX, out float maxX, out float minY, out float maxY) {
        var overridable = Find(part);
        float size = overridable != null && overridable.HasSize ? overridable.m_sizeOverride : 1f;
        // An off-road wheel's box also grows with its wheel scale: the per-part value, or the
        // global setting when the part has no component.
        if (part is OffRoadWheel) {
            size *= overridable != null ? overridable.WheelScale : INSettings.GetFloat(INFeature.OffRoadWheelScale);
        }
        float stretchX = overridable != null ? overridable.m_stretchX : 1f;
        float stretchY = overridable != null ? overridable.m_stretchY : 1f;
        GetOuterBoxLocal(part, size, stretchX, stretchY, out minX, out maxX, out minY, out maxY);
    }

    private static void GetOuterBoxLocal(BasePart part, float size, float stretchX, float stretchY,
        out float minX, out float maxX, out float minY, out float maxY) {
        // Each cell spans half a unit either side of its grid extent. For example, the null-part
        // extent of -1..0 with size 2 and stretch X 1.5 gives scaleX = 3, minX = -4.5 and maxX =
        // 1.5.
        float scaleX = size * stretchX;
        float scaleY = size * stretchY;
        int gridXmin = part != null ? part.m_gridXmin : -1;
        int gridXmax = part != null ? part.m_gridXmax : 0;
        int gridYmin = part != null ? part.m_gridYmin : -1;
        int gridYmax = part != null ? part.m_gridYmax : 0;
        minX = (gridXmin - 0.5f) * scaleX;
        maxX = (gridXmax + 0.5f) * scaleX;
        minY = (gridYmin - 0.5f) * scaleY;
        maxY = (gridYmax + 0.5f) * scaleY;
    }

    /// <summary>
    /// MotorWheel is tested first, then OffRoadWheel, then StickyWheel, and SetForce uses the same
    /// order, so the force is read from and written to the same field.
    /// </summary>
    private static bool TryGetForce(BasePart part, out float force) {
        var motor = part as MotorWheel;
        if (motor != null) {
            force = motor.m_force;
            return true;
        }
        var offRoad = part as OffRoadWheel;
        if (offRoad != null) {
            force = offRoad.m_force;
            return true;
        }
        var sticky = part as StickyWheel;
        if (sticky != null) {
            force = sticky.m_force;
            return true;
        }
        force = 0f;
        return false;
    }

    private static void SetForce(BasePart part, float force) {
        var motor = part as MotorWheel;
        if (motor != null) {
            motor.m_force = force;
            return;
        }
        var offRoad = part as OffRoadWheel;
        if (offRoad != null) {
            offRoad.m_force = force;
            return;
        }
        var sticky = part as StickyWheel;
        if (sticky != null) sticky.m_force = force;
    }

    /// <summary>
    /// A pooled record of one part's active colliders and whether that part is reshaped. Instances
    /// are reused across rebuilds.
    /// </summary>
    private sealed class PartColliderEntry {
        public BasePart Part;
        public bool Scaled;
        public readonly List<Collider> Colliders = new List<Collider>();
    }

    /// <summary>
    /// The original shape of one sphere or capsule collider, plus the mesh collider that stands in
    /// for it while the part is stretched. Exactly one of sphere and capsule is set.
    /// </summary>
    private sealed class NonUniformColliderInfo {
        public SphereCollider sphere;
        public CapsuleCollider capsule;
        public MeshCollider ellipse;
        public float radius;
        public float height;
        public Vector3 center;
        public bool usesEllipse;
    }

    /// <summary>
    /// One part's cell and layer from before a move, plus the part itself. NotifyPartsMoved uses
    /// these to repoint remote links that referred to the old cell.
    /// </summary>
    public struct PartMoveRecord {
        public int oldX;
        public int oldY;
        public int oldLayer;
        public BasePart moved;
    }
}
