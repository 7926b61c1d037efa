/*
 * Holds one global large-vehicle mode: when a reported component size reaches the threshold, it
 * lowers the fixed physics timestep and the solver iterations of part rigidbodies, and it restores
 * them when a report falls below the threshold or the optimizer is destroyed. The state is static,
 * so the latest report from any caller decides whether the mode is engaged.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// 大载具性能模式：最大连通分量零件数达到阈值时，把固定物理步长调为 <see cref="EngagedTimeStep"/>，
/// 并把载具各零件刚体的 solverIterations 降为 <see cref="EngagedSolverIterations"/>。
/// 载具拆散 / 缩小 / 销毁后自动还原步长与 solverIterations。
/// </summary>
public static class ContraptionScalePerf
{
    /// <summary>整车/最大连通分量达到此零件数判定大载具（超性能阈值）</summary>
    public static int EngagePartThreshold = 1200;

    /// <summary>大载具启用时使用的固定物理步长（秒）</summary>
    public static float EngagedTimeStep = 1f / 30f;

    /// <summary>大载具启用时零件刚体使用的 solverIterations</summary>
    public static int EngagedSolverIterations = 2;

    public static bool Enabled = true;

    private static bool s_engaged;
    /// <summary>
    /// Taken from the first rigidbody found in Engage and written back to every scaled body in
    /// Disengage.
    /// </summary>
    private static int s_originalSolverIterations;
    /// <summary>
    /// -1 marks "nothing saved". Disengage restores only values above zero.
    /// </summary>
    private static float s_originalTimeStep = -1f;
    private static float s_originalManagerTimeStep = -1f;
    /// <summary>
    /// Only bodies present when the mode engaged are recorded. Parts added later keep whatever
    /// iterations they have.
    /// </summary>
    private static readonly List<Rigidbody> s_scaledBodies = new List<Rigidbody>();

    public static bool IsEngaged { get { return s_engaged; } }

    /// <summary>
    /// 由优化器在每次关节拓扑复核后上报最大连通分量零件数。
    /// </summary>
    public static void OnContraptionMeasured(int largestComponentPartCount, Contraption contraption)
    {
        // With the default threshold, 1200 parts engage the mode and 1199 release it. Setting
        // Enabled to false releases it on the next report.
        bool shouldEngage = Enabled && largestComponentPartCount >= EngagePartThreshold;
        // Engage runs only from the disengaged state, so the saved originals are never overwritten
        // with the engaged values.
        if (shouldEngage && !s_engaged) Engage(contraption, largestComponentPartCount);
        else if (!shouldEngage && s_engaged) Disengage("载具不再超过阈值（拆散 / 缩小 / 进入联机）");
    }

    /// <summary>优化器销毁时兜底还原</summary>
    public static void OnContraptionDestroyed()
    {
        if (s_engaged) Disengage("载具销毁 / 场景切换");
    }

    private static void Engage(Contraption contraption, int partCount)
    {
        s_originalTimeStep = Time.fixedDeltaTime;
        Time.fixedDeltaTime = EngagedTimeStep;
        if (INPhysicsManager.Instance != null)
        {
            s_originalManagerTimeStep = INPhysicsManager.Instance.TimeStep;
            INPhysicsManager.Instance.TimeStep = EngagedTimeStep;
        }

        s_scaledBodies.Clear();
        // Stays 0 if no part has a rigidbody, and Disengage then leaves iterations unchanged.
        s_originalSolverIterations = 0;
        if (contraption != null)
        {
            List<BasePart> parts = contraption.Parts;
            for (int i = 0; i < parts.Count; i++)
            {
                Rigidbody body = parts[i]?.rigidbody;
                if (body == null)
                    continue;

                if (s_scaledBodies.Count == 0)
                    s_originalSolverIterations = body.solverIterations;
                body.solverIterations = EngagedSolverIterations;
                s_scaledBodies.Add(body);
            }
        }

        s_engaged = true;
        Debug.Log("[物理优化] 大载具性能模式开启：最大连通分量 " + partCount + " 零件 ⇒ 步长 "
            + s_originalTimeStep.ToString("F4", CultureInfo.InvariantCulture)
            + " → " + EngagedTimeStep.ToString("F4", CultureInfo.InvariantCulture)
            + "，solverIterations " + s_originalSolverIterations + " → " + EngagedSolverIterations
            + "（刚体 " + s_scaledBodies.Count + " 个；拆散 / 销毁 / 进联机后自动还原）");
    }

    private static void Disengage(string reason)
    {
        if (!s_engaged) return;          // 非大载具：始终是默认值，无需还原
        s_engaged = false;

        if (s_originalTimeStep > 0f)
        {
            Time.fixedDeltaTime = s_originalTimeStep;
            s_originalTimeStep = -1f;
        }
        if (s_originalManagerTimeStep > 0f && INPhysicsManager.Instance != null)
        {
            INPhysicsManager.Instance.TimeStep = s_originalManagerTimeStep;
            s_originalManagerTimeStep = -1f;
        }

        for (int i = 0; i < s_scaledBodies.Count; i++)
        {
            Rigidbody body = s_scaledBodies[i];
            // A body destroyed since Engage compares equal to null and is skipped.
            if (body != null && s_originalSolverIterations > 0)
                body.solverIterations = s_originalSolverIterations;
        }
        s_scaledBodies.Clear();

        Debug.Log("[物理优化] 大载具性能模式关闭（" + reason + "）：步长与 solverIterations 已还原");
    }
}
