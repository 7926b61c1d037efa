/*
 * Before each physics simulation step of a running contraption, this component works out which
 * pairs of part colliders should not collide and applies that with Physics.IgnoreCollision. A
 * rebuild runs only when the JointMap count changes or a dirty flag is set. The joint pass and the
 * adjacent-Frame pass add structural ignores, and the connected-component pass adds proximity
 * ignores into a per-rebuild keep set. A final pass then restores every previously ignored pair
 * that neither set claimed. All pairs ever ignored live in m_ignoredColliderPairs across rebuilds,
 * while caches and per-rebuild sets are cleared at the start of each rebuild. Afterwards the
 * largest component's part count is reported to ContraptionScalePerf.
 */
using Brickshot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// 载具物理碰撞优化（与<see cref="PartDynamicCollision"/>并行）：
/// 忽略<strong>关节连接的零件对</strong>、<strong>同层相邻的直线结构体（Frame）</strong>以及<strong>同一连通分量内格距不超过 2 的零件</strong>
/// 之间的碰撞，避免长直线结构反复顶箱子/车体，造成巨大性能损失。
///
/// 层间碰撞白名单由 <see cref="PartDynamicCollision"/> 独占维护：本类绝不调用 <c>Physics.IgnoreLayerCollision</c>，
/// 只对零件对调用 <c>Physics.IgnoreCollision</c>，并撤销不再需要的忽略对。
///
/// 经 <see cref="Initialize"/> 注入 <see cref="Contraption"/> 后启用，并订阅 <see cref="INPhysicsManager.BeforeSimulation"/>，
/// 在物理模拟步之前重建忽略集。
/// <strong>重建为重活，会扫描载具全部零件</strong>：仅在 <see cref="Contraption.JointMap"/> 数量变化（拼接/拆分）或脏标记时重建；
/// 关节数量不变时 O(1) 早退；一次耗时重建后 2 秒内的非立即重建会推迟。
/// </summary>
public class ContraptionPhysicsOptimizer : MonoBehaviour
{
    /// <summary>
    /// Every collider pair this component currently has ignored, keyed in MakePair order, kept
    /// across rebuilds; a pair leaves it only in RestoreObsoleteLayerIgnores.
    /// </summary>
    private HashSet<(Collider, Collider)> m_ignoredColliderPairs = new HashSet<(Collider, Collider)>();
    private bool m_collisionIgnoreDirty = true;     // 零件增删等显式脏标记（MarkDirty）
    private bool m_collisionIgnoreImmediate = true; // 下一次重建是否绕过节流
    private int m_lastJointMapCount = -1;           // 上次重建时看到的 JointMap.Count；变化说明拼接/拆分
    /// <summary>
    /// Same-component pairs this component ignored; RestoreObsoleteLayerIgnores drops them
    /// from this set when it hands them back to collision.
    /// </summary>
    private readonly HashSet<(Collider, Collider)> m_layerIgnoredPairs = new HashSet<(Collider, Collider)>();
    /// <summary>
    /// Pairs the same-component pass wants ignored in the current rebuild, including ones that are
    /// already structural; cleared at the start of each rebuild.
    /// </summary>
    private readonly HashSet<(Collider, Collider)> m_layerKeepPairs = new HashSet<(Collider, Collider)>();
    /// <summary>
    /// Pairs from joints or adjacent Frames in the current rebuild; RestoreObsoleteLayerIgnores
    /// never restores a pair found here.
    /// </summary>
    private readonly HashSet<(Collider, Collider)> m_structuralIgnoredPairs = new HashSet<(Collider, Collider)>();
    private readonly List<(Collider, Collider)> m_restoreBuffer = new List<(Collider, Collider)>();
    /// <summary>
    /// Grid cell key from MakeCellKey mapped to indices into the current component's part list; it
    /// is refilled for each component.
    /// </summary>
    private readonly Dictionary<long, List<int>> m_sameComponentBuckets = new Dictionary<long, List<int>>();
    /// <summary>
    /// Indices of parts with a collision-shape override, which are paired with every part of their
    /// component instead of by distance.
    /// </summary>
    private readonly List<int> m_sameComponentOverrideParts = new List<int>();
    private readonly Dictionary<BasePart, List<Collider>> m_colliderCache = new Dictionary<BasePart, List<Collider>>();
    private readonly Dictionary<BasePart, bool> m_shapeOverrideCache = new Dictionary<BasePart, bool>();
    private readonly Dictionary<Collider, int> m_colliderIds = new Dictionary<Collider, int>();
    private readonly List<BasePart> m_neighbours = new List<BasePart>();
    private int m_lastSameComponentPartCount;
    private int m_lastSameComponentIgnoredPairCount;
    private int m_largestComponentPartCount;
    private Contraption m_contraption;
    private bool m_layerSelfCollisionEnabled;
    private bool m_layerSelfCollisionResolved;
    private const float HeavyRebuildCooldownSeconds = 2f;
    private const int NeighbourRadius = 2;
    /// <summary>
    /// Starts far in the past so the cooldown check cannot block the first rebuilds.
    /// </summary>
    private float m_lastHeavyRebuildAt = -1e9f;

    // ---------------------------------------------------------------- 注入
    public void Initialize(Contraption contraption)
    {
        m_contraption = contraption;
        m_collisionIgnoreDirty = true;
        // Setting immediate makes the first rebuild skip the cooldown, and -1 can never equal a
        // real Count, so a rebuild is guaranteed.
        m_collisionIgnoreImmediate = true;
        m_lastJointMapCount = -1;
    }

    // ---------------------------------------------------------------- 生命周期
    private void OnEnable()
    {
        // Subscription happens only if the manager exists at enable time and is not retried later.
        if (INPhysicsManager.Instance != null)
            INPhysicsManager.Instance.BeforeSimulation += OnBeforeSimulation;
    }

    private void OnDisable()
    {
        if (INPhysicsManager.Instance != null)
            INPhysicsManager.Instance.BeforeSimulation -= OnBeforeSimulation;
    }

    /// <summary>
    /// Lets ContraptionScalePerf restore the timestep and solver iterations if it is still engaged.
    /// </summary>
    private void OnDestroy() { ContraptionScalePerf.OnContraptionDestroyed(); }

    // ---------------------------------------------------------------- 帧驱动
    private void OnBeforeSimulation()
    {
        if (m_contraption == null || !m_contraption.IsRunning)
            return;

        TrySetupCollisionIgnore();
    }

    private void TrySetupCollisionIgnore()
    {
        int jointMapCount = m_contraption.JointMap.Count;

        // 关节数量没变且无脏标记 ⇒ 拓扑没动，零开销早退
        if (!m_collisionIgnoreDirty && jointMapCount == m_lastJointMapCount)
            return;

        // 重活节流：距上一次耗时重建不足 2 秒就推迟（立即重建除外）。
        if (!m_collisionIgnoreImmediate && Time.time - m_lastHeavyRebuildAt < HeavyRebuildCooldownSeconds)
            return;

        // State is committed only after both guards pass, so a deferred rebuild keeps the dirty
        // flag and old count and is retried later. Example: a 150 ms rebuild at Time.time 10
        // followed by a joint change at 11 means the rebuild waits until Time.time reaches 12.
        m_lastJointMapCount = jointMapCount;
        m_collisionIgnoreDirty = false;
        m_collisionIgnoreImmediate = false;

        var watch = Stopwatch.StartNew();

        // Caches are valid only within one rebuild because parts and colliders may be added or
        // destroyed between rebuilds. The setting is re-read once per rebuild.
        m_colliderCache.Clear();
        m_colliderIds.Clear();
        m_shapeOverrideCache.Clear();
        m_layerSelfCollisionResolved = false;
        m_layerKeepPairs.Clear();
        m_structuralIgnoredPairs.Clear();

        // 重建只改本组件的忽略集；层间碰撞白名单由 PartDynamicCollision 独占
        SetupConnectedPairIgnore();
        SetupFrameAdjacencyIgnore();
        SetupSameComponentIgnore();
        // Must run after the three passes, since it decides what to restore from the keep and
        // structural sets they just filled.
        RestoreObsoleteLayerIgnores();

        long elapsed = watch.ElapsedMilliseconds;
        // Only rebuilds of 100 ms or more count as heavy and start the 2-second cooldown. Faster
        // rebuilds never throttle the next one.
        if (elapsed >= 100)
        {
            Debug.Log("[物理优化] 碰撞忽略集重建耗时 " + elapsed + " ms：同分量零件 " + m_lastSameComponentPartCount
                + "，判为忽略的零件对 " + m_lastSameComponentIgnoredPairCount + "，关节 " + jointMapCount);
            m_lastHeavyRebuildAt = Time.time;
        }

        // 大载具性能模式跟随最大连通分量零件数入退（见 ContraptionScalePerf）
        ContraptionScalePerf.OnContraptionMeasured(m_largestComponentPartCount, m_contraption);
    }

    // ---------------------------------------------------------------- 层间白名单同步
    /// <summary>
    /// 释放本次重建不再需要的忽略对（既未被同分量规则保留、也非结构性忽略，或碰撞体已销毁），
    /// 恢复其碰撞。
    /// </summary>
    private void RestoreObsoleteLayerIgnores()
    {
        // Stale pairs are collected first because a HashSet cannot be modified while it is being
        // enumerated.
        m_restoreBuffer.Clear();
        foreach (var pair in m_ignoredColliderPairs)
        {
            // A destroyed collider compares equal to null under Unity's operator. Such pairs are
            // dropped from both sets without calling IgnoreCollision on them.
            if (pair.Item1 == null || pair.Item2 == null)
            {
                m_restoreBuffer.Add(pair);
                continue;
            }

            if (m_layerKeepPairs.Contains(pair))
                continue;

            if (m_structuralIgnoredPairs.Contains(pair))
                continue;

            m_restoreBuffer.Add(pair);
        }

        for (int i = 0; i < m_restoreBuffer.Count; i++)
        {
            var pair = m_restoreBuffer[i];
            m_layerIgnoredPairs.Remove(pair);
            m_ignoredColliderPairs.Remove(pair);

            if (pair.Item1 != null && pair.Item2 != null)
                Physics.IgnoreCollision(pair.Item1, pair.Item2, false);
        }
    }

    // ---------------------------------------------------------------- 连接对
    private void SetupConnectedPairIgnore()
    {
        var jointMap = m_contraption.JointMap;
        foreach (Contraption.JointConnection conn in jointMap)
        {
            // Entries with a missing part or joint add nothing, so any ignore they had is restored
            // later unless another rule keeps it.
            if (conn.partA == null || conn.partB == null || conn.joint == null)
                continue;

            // 关节连接的零件对互相忽略碰撞（结构性忽略）。
            var collidersA = GetColliders(conn.partA);
            var collidersB = GetColliders(conn.partB);
            if (collidersA.Count > 0 && collidersB.Count > 0)
                TryIgnoreCollision(collidersA, collidersB, structural: true);
        }
    }

    // ---------------------------------------------------------------- Frame 邻接忽略（兜底）
    /// <summary>
    /// 兜底：同层相邻的直线结构体之间忽略碰撞，即便它们未被 jointMap 记录为连接。
    /// </summary>
    private void SetupFrameAdjacencyIgnore()
    {
        var parts = m_contraption.Parts;
        if (parts == null)
            return;

        for (int i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            if (part == null)
                continue;
            // Only Frame parts take part, and a Frame is matched only with Frame neighbours on the
            // same LayerIndex.
            if (!(part is Frame))
                continue;

            List<Collider> colliders = GetColliders(part);
            if (colliders.Count == 0)
                continue;

            // The shared m_neighbours list is passed to FindNeighbours and its result is read
            // straight away, before the next part is processed.
            var neighbours = m_contraption.FindNeighbours(part, m_neighbours);
            for (int n = 0; n < neighbours.Count; n++)
            {
                var other = neighbours[n];
                if (other == null)
                    continue;
                if (!(other is Frame))
                    continue;
                if (other.LayerIndex != part.LayerIndex)
                    continue;

                List<Collider> otherColliders = GetColliders(other);
                if (otherColliders.Count == 0)
                    continue;

                // 结构性忽略：RestoreObsoleteLayerIgnores 不会撤销
                TryIgnoreCollision(colliders, otherColliders, structural: true);
            }
        }
    }

    // ---------------------------------------------------------------- 同一连通分量相邻零件
    private void SetupSameComponentIgnore()
    {
        int numComponents = m_contraption.ConnectedComponentCount;
        // With no components this returns before resetting the counters, so the previous counts,
        // including the largest component size, are reported again.
        if (numComponents <= 0)
            return;

        m_lastSameComponentPartCount = 0;
        m_lastSameComponentIgnoredPairCount = 0;
        m_largestComponentPartCount = 0;

        for (int componentId = 0; componentId < numComponents; componentId++)
        {
            List<BasePart> componentParts = m_contraption.GetConnectedParts(componentId);
            // Single-part components have nothing to pair and do not add to the part count or the
            // largest-component size.
            if (componentParts == null || componentParts.Count < 2)
                continue;

            m_lastSameComponentPartCount += componentParts.Count;
            if (componentParts.Count > m_largestComponentPartCount)
                m_largestComponentPartCount = componentParts.Count;
            SetupComponentNeighbourIgnore(componentParts);
        }
    }

    private void SetupComponentNeighbourIgnore(List<BasePart> componentParts)
    {
        m_sameComponentBuckets.Clear();
        m_sameComponentOverrideParts.Clear();

        int componentPartCount = componentParts.Count;
        for (int i = 0; i < componentPartCount; i++)
        {
            var part = componentParts[i];
            // Parts without colliders go into neither the buckets nor the override list, so they
            // are never a partA in this pass.
            if (part == null || GetColliders(part).Count == 0)
                continue;

            // Override parts are not bucketed by cell, so distance does not limit which parts they
            // are paired with.
            if (HasShapeOverride(part))
            {
                m_sameComponentOverrideParts.Add(i);
                continue;
            }

            long cellKey = MakeCellKey(part.m_coordX, part.m_coordY);
            List<int> bucket;
            if (!m_sameComponentBuckets.TryGetValue(cellKey, out bucket))
            {
                bucket = new List<int>(2);
                m_sameComponentBuckets.Add(cellKey, bucket);
            }
            bucket.Add(i);
        }

        foreach (KeyValuePair<long, List<int>> item in m_sameComponentBuckets)
        {
            int coordX = CellKeyX(item.Key);
            int coordY = CellKeyY(item.Key);
            List<int> cellParts = item.Value;
            for (int i = 0; i < cellParts.Count; i++)
            {
                int partAIndex = cellParts[i];
                BasePart partA = componentParts[partAIndex];
                List<Collider> collidersA = GetColliders(partA);

                // Parts in the same cell are paired once each, because j starts after i.
                for (int j = i + 1; j < cellParts.Count; j++)
                    TryIgnoreComponentPair(partA, collidersA, componentParts[cellParts[j]]);

                // Offsets run from -2 to 2 on each axis. The half-plane skip keeps 12 of the 24
                // non-zero offsets, so each unordered pair of cells is visited once. For example,
                // cells (4,5) and (5,5) meet only from (4,5) with dx = +1.
                for (int dx = -NeighbourRadius; dx <= NeighbourRadius; dx++)
                    for (int dy = -NeighbourRadius; dy <= NeighbourRadius; dy++)
                    {
                        if (dx == 0 && dy == 0)
                            continue;
                        if (dx < 0 || (dx == 0 && dy < 0))
                            continue;

                        List<int> neighbourParts;
                        if (!m_sameComponentBuckets.TryGetValue(MakeCellKey(coordX + dx, coordY + dy), out neighbourParts))
                            continue;

                        for (int n = 0; n < neighbourParts.Count; n++)
                            TryIgnoreComponentPair(partA, collidersA, componentParts[neighbourParts[n]]);
                    }
            }
        }

        // Each override part is paired with every later index, whether bucketed or override, and
        // with bucketed parts at earlier indices. Earlier override parts were already paired with
        // it on their own turn, so each pair is tried once.
        for (int i = 0; i < m_sameComponentOverrideParts.Count; i++)
        {
            int partAIndex = m_sameComponentOverrideParts[i];
            BasePart partA = componentParts[partAIndex];
            List<Collider> collidersA = GetColliders(partA);

            for (int j = partAIndex + 1; j < componentPartCount; j++)
                TryIgnoreComponentPair(partA, collidersA, componentParts[j]);

            foreach (KeyValuePair<long, List<int>> item in m_sameComponentBuckets)
            {
                List<int> cellParts = item.Value;
                for (int j = 0; j < cellParts.Count; j++)
                {
                    if (cellParts[j] >= partAIndex)
                        continue;

                    TryIgnoreComponentPair(partA, collidersA, componentParts[cellParts[j]]);
                }
            }
        }
    }

    private void TryIgnoreComponentPair(BasePart partA, List<Collider> collidersA, BasePart partB)
    {
        // Any pair rejected here gets no keep entry, so an earlier proximity ignore between those
        // colliders is restored at the end of the rebuild.
        if (partB == null || ShouldKeepCollision(partA, partB))
            return;

        List<Collider> collidersB = GetColliders(partB);
        if (collidersB.Count == 0)
            return;

        TryIgnoreCollisionForLayer(collidersA, collidersB, IsShapeOnlyIgnore(partA, partB));
        // This counts part pairs, not collider pairs, even when every collider pair was skipped or
        // was already ignored.
        m_lastSameComponentIgnoredPairCount++;
    }

    private static long MakeCellKey(int coordX, int coordY)
    {
        // The high 32 bits hold X and the low 32 bits hold Y without sign extension. Example: X =
        // 3, Y = -1 gives 0x00000003FFFFFFFF.
        return ((long)coordX << 32) ^ (uint)coordY;
    }

    private static int CellKeyX(long cellKey)
    {
        // An arithmetic shift recovers a negative X, since the XOR leaves the high half untouched.
        return (int)(cellKey >> 32);
    }

    private static int CellKeyY(long cellKey)
    {
        // The low half is cast back to int, so 0xFFFFFFFF gives Y = -1 again.
        return (int)(cellKey & 0xffffffffL);
    }
    /// <summary>
    /// True only under the same conditions as ShouldKeepCollision except that at least one part has
    /// a shape override; such pairs go through PartDynamicCollision.ShouldSkipShapeIgnore first.
    /// </summary>
    private bool IsShapeOnlyIgnore(BasePart partA, BasePart partB)
    {
        if (!m_layerSelfCollisionResolved)
        {
            m_layerSelfCollisionEnabled = INSettings.GetBool(INFeature.MultiLayerBuild)
                && INSettings.GetBool(INFeature.LayerSelfCollision);
            m_layerSelfCollisionResolved = true;
        }
        if (!m_layerSelfCollisionEnabled)
            return false;

        if (partA.LayerIndex != partB.LayerIndex)
            return false;
        if (partA.m_coordX == partB.m_coordX && partA.m_coordY == partB.m_coordY)
            return false;

        return HasShapeOverride(partA) || HasShapeOverride(partB);
    }

    // ---------------------------------------------------------------- 层级碰撞豁免
    /// <summary>
    /// 开启"多层搭建"+"层自碰撞"时，同层、不同格且都没有碰撞形状覆写的零件对保留碰撞，不被隐式忽略。
    /// </summary>
    private bool ShouldKeepCollision(BasePart partA, BasePart partB)
    {
        // Reads the two feature settings once per rebuild, since TrySetupCollisionIgnore clears
        // the resolved flag.
        if (!m_layerSelfCollisionResolved)
        {
            m_layerSelfCollisionEnabled = INSettings.GetBool(INFeature.MultiLayerBuild)
                && INSettings.GetBool(INFeature.LayerSelfCollision);
            m_layerSelfCollisionResolved = true;
        }
        if (!m_layerSelfCollisionEnabled)
            return false;

        if (partA.LayerIndex != partB.LayerIndex)
            return false;
        if (partA.m_coordX == partB.m_coordX && partA.m_coordY == partB.m_coordY)
            return false;
        if (HasShapeOverride(partA) || HasShapeOverride(partB))
            return false;

        return true;
    }

    private bool HasShapeOverride(BasePart part)
    {
        // A null part counts as having no override.
        if (part == null)
            return false;

        bool cached;
        if (m_shapeOverrideCache.TryGetValue(part, out cached))
            return cached;

        // Caches false as well as true, so Find runs at most once per part per rebuild.
        PartPhysicsOverride physicsOverride = PartPhysicsOverride.Find(part);
        bool hasOverride = physicsOverride != null && physicsOverride.HasCollisionShapeOverride;
        m_shapeOverrideCache[part] = hasOverride;
        return hasOverride;
    }

    // ---------------------------------------------------------------- 碰撞体缓存
    private List<Collider> GetColliders(BasePart part)
    {
        List<Collider> colliders;
        if (m_colliderCache.TryGetValue(part, out colliders))
            return colliders;

        colliders = new List<Collider>();
        // The true argument also collects colliders on inactive children. The same cached list
        // instance is returned to every caller.
        part.GetComponentsInChildren<Collider>(true, colliders);
        m_colliderCache[part] = colliders;
        return colliders;
    }

    // ---------------------------------------------------------------- IgnoreCollision
    private void TryIgnoreCollision(Collider a, Collider b, bool structural = false)
    {
        // Collider lists can overlap, so a collider paired with itself is skipped.
        if (a == b)
            return;

        var pair = MakePair(a, b);
        // Added on every rebuild because the structural set starts empty each time, while
        // IgnoreCollision is called only when the pair first enters the master set.
        if (structural)
            m_structuralIgnoredPairs.Add(pair);

        if (m_ignoredColliderPairs.Add(pair))
            Physics.IgnoreCollision(a, b);
    }

    private void TryIgnoreCollision(List<Collider> a, List<Collider> b, bool structural = false)
    {
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i] == null)
                continue;

            for (int j = 0; j < b.Count; j++)
            {
                if (b[j] == null)
                    continue;

                TryIgnoreCollision(a[i], b[j], structural);
            }
        }
    }

    /// <summary>
    /// 忽略碰撞对并记入<see cref="m_layerIgnoredPairs"/>，同时记为本次重建需保留的忽略对。
    /// 已被结构化规则覆盖的碰撞对只需记录"保留"，不得再 IgnoreCollision。
    /// </summary>
    private void TryIgnoreCollisionForLayer(Collider a, Collider b, bool shapeOnlyIgnore = false)
    {
        if (a == b)
            return;
        // PartDynamicCollision can veto ignores that exist only because of a shape override. A
        // vetoed pair gets no keep entry and is restored if it had been ignored.
        if (shapeOnlyIgnore && PartDynamicCollision.ShouldSkipShapeIgnore(a, b))
            return;

        var pair = MakePair(a, b);
        m_layerKeepPairs.Add(pair);
        // The pair is kept but not added to the layer set. Pairs in the structural set are never
        // restored, so structural ignores can't be undone here.
        if (m_structuralIgnoredPairs.Contains(pair))
            return;

        // The physics call is made only when the pair enters both sets. A pair already in the
        // master set, for instance from an earlier structural rule, is already ignored.
        if (m_layerIgnoredPairs.Add(pair) && m_ignoredColliderPairs.Add(pair))
            Physics.IgnoreCollision(a, b);
    }

    private void TryIgnoreCollisionForLayer(List<Collider> a, List<Collider> b, bool shapeOnlyIgnore = false)
    {
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i] == null)
                continue;

            for (int j = 0; j < b.Count; j++)
            {
                if (b[j] == null)
                    continue;

                TryIgnoreCollisionForLayer(a[i], b[j], shapeOnlyIgnore);
            }
        }
    }

    private (Collider, Collider) MakePair(Collider a, Collider b)
    {
        // Ordering by instance ID makes (a, b) and (b, a) the same key in every set.
        if (GetInstanceId(a) < GetInstanceId(b))
            return (a, b);
        return (b, a);
    }

    private int GetInstanceId(Collider collider)
    {
        int id;
        if (!m_colliderIds.TryGetValue(collider, out id))
        {
            id = collider.GetInstanceID();
            m_colliderIds[collider] = id;
        }
        return id;
    }

    /// <summary>
    /// 标记下一次帧前执行时重建碰撞忽略关系（零件增删等显式变化调用）。
    /// 拼接/拆分不必特意调用本方法——<see cref="TrySetupCollisionIgnore"/> 会自行变化检测
    /// <see cref="Contraption.JointMap"/> 的数量，但仍以 2 秒节流控制 O(N) 重活频率。
    /// </summary>
    public void MarkDirty(bool immediate = false)
    {
        m_collisionIgnoreDirty = true;
        // The OR keeps an earlier request for an immediate rebuild if a later call passes false.
        m_collisionIgnoreImmediate |= immediate;
    }
}
