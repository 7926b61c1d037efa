/*
 * Logs per-frame profiler readings from a persistent MonoBehaviour that creates itself after the
 * first scene load when enabled. Awake binds one profiler Recorder per marker group, trying
 * alternative marker names, and one ProfilerRecorder for the loaded-object count. Every Update
 * reads the previous frame's marker values and writes a detail line for any frame at or over the
 * threshold. At each interval it writes a summary and then resets the window counters. On the
 * first frame it also reports which recorders bound, and on a key press it writes a snapshot. The
 * window counters are shared: Update adds to them, the summary clears them, and the snapshot reads
 * them. The ConstructionUI child count is cached and refreshed at most every half second.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;

/// <summary>
/// 长帧探针。自动挂载为一个常驻节点，每帧采样若干引擎计数，
/// 当某帧耗时超过 <see cref="LongFrameThresholdMs"/> 时在日志里打一行，
/// 并定期输出一行汇总，按快捷键可输出一次手动快照。
/// </summary>
public sealed class INFrameProbe : MonoBehaviour
{
    // ------------------------------------------------------------------
    //  开关与阈值
    // ------------------------------------------------------------------

    /// <summary>
    /// 探针总开关。默认仅在调试构建或编辑器中开启。
    /// </summary>
    public static bool EnabledByDefault = Debug.isDebugBuild || Application.isEditor;

    /// <summary>单帧超过此阈值就打一行；50 ms 是 20 FPS，卡顿用户会感知。</summary>
    public static float LongFrameThresholdMs = 50f;

    /// <summary>每隔这么久打一行汇总（累计值），方便看稳态开销。</summary>
    public static float SummaryIntervalSeconds = 5f;

    /// <summary>F12：手动触发一次快照，用于对比点击前后的基线。</summary>
    public static bool EnableManualSnapshotKey = true;
    /// <summary>
    /// Update reads these statics every frame, so changes to them apply on the next frame.
    /// EnabledByDefault is read only in AutoCreate, so changing it later does not affect a probe
    /// that already exists.
    /// </summary>
    public static KeyCode SnapshotKey = KeyCode.F12;

    // ------------------------------------------------------------------
    //  采样口
    // ------------------------------------------------------------------

    // 依次探测，取第一个可用的。
    private static readonly string[][] s_markerCandidates = new string[][]
    {
        new[] { "Instantiate", "Instantiate.Instantiate" },
        new[] { "Destroy",     "Destroy.Destroy" },
        new[] { "Physics.Simulate", "Physics.Simulate.Physics.Simulate" },
        new[] { "GC.Alloc" },
        new[] { "GC.Collect" },
    };

    /// <summary>
    /// These arrays run parallel to s_markerCandidates. Update reads indices 0 to 4 by fixed
    /// position as Instantiate, Destroy, Physics.Simulate, GC.Alloc and GC.Collect, so reordering
    /// the candidates mislabels the output.
    /// </summary>
    private Recorder[] m_recorders;
    private bool[] m_recorderValid;

    /// <summary>
    /// -1 means not counted yet. Because m_nextChildCountAt starts at 0, the first SampleChildCount
    /// call always does a real count.
    /// </summary>
    private int m_lastChildCount = -1;
    private float m_nextChildCountAt;
    /// <summary>
    /// Starts at 0, so the very first Update writes a summary that covers a single frame.
    /// </summary>
    private float m_nextSummaryAt;
    /// <summary>
    /// Window counters: they accumulate between summaries and are reset to zero after each summary.
    /// </summary>
    private int m_frameCount;
    private float m_worstFrameMs;
    private long m_totalInstantiate;
    private long m_totalDestroy;
    private bool m_startupReported;
    /// <summary>
    /// This is a struct handle that holds a native resource. It is meaningful only while
    /// m_objectCountValid is true and is released in OnDestroy.
    /// </summary>
    private Unity.Profiling.ProfilerRecorder m_objectCountRecorder;
    private bool m_objectCountValid;

    /// <summary>
    /// 场景加载后自动创建一个常驻节点并挂上探针；已存在时不重复创建。
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void AutoCreate()
    {
        if (!EnabledByDefault)
        {
            return;
        }
        // Skips creation when a probe already exists, for example one placed in a scene, so two
        // probes never log side by side.
        if (FindObjectOfType<INFrameProbe>() != null)
        {
            return;
        }
        GameObject host = new GameObject("INFrameProbe");
        // Keeps the probe and its counters alive across scene changes.
        DontDestroyOnLoad(host);
        host.AddComponent<INFrameProbe>();
    }

    private void Awake()
    {
        m_recorders = new Recorder[s_markerCandidates.Length];
        m_recorderValid = new bool[s_markerCandidates.Length];

        for (int i = 0; i < s_markerCandidates.Length; i++)
        {
            Recorder recorder = null;
            // Tries each alternative name in turn. Resetting to null after each failure ensures
            // that an invalid recorder is never stored when all names fail.
            for (int j = 0; j < s_markerCandidates[i].Length; j++)
            {
                recorder = Recorder.Get(s_markerCandidates[i][j]);
                if (recorder != null && recorder.isValid)
                {
                    break;
                }
                recorder = null;
            }

            m_recorders[i] = recorder;
            m_recorderValid[i] = recorder != null;

            if (recorder != null)
            {
                // Turns on collection. Readings become available from the following frame onward.
                recorder.enabled = true;
            }
        }

        // 已加载对象数：依次尝试几个计数名，取第一个可用的。
        string[] objectCountNames = new[]
        {
            "Objects Count",
            "Object Count",
            "Objects",
        };
        for (int i = 0; i < objectCountNames.Length; i++)
        {
            // A capacity of 1 keeps only the latest sample, which is all FormatObjectCount reads
            // through CurrentValue.
            Unity.Profiling.ProfilerRecorder recorder = Unity.Profiling.ProfilerRecorder.StartNew(
                Unity.Profiling.ProfilerCategory.Memory,
                objectCountNames[i],
                1,
                Unity.Profiling.ProfilerRecorderOptions.Default);
            if (recorder.Valid)
            {
                m_objectCountRecorder = recorder;
                m_objectCountValid = true;
                break;
            }
            // Recorders for names that failed are released immediately, so only the chosen one
            // stays open.
            recorder.Dispose();
        }
    }

    private void OnDestroy()
    {
        if (m_objectCountValid)
        {
            m_objectCountRecorder.Dispose();
            m_objectCountValid = false;
        }
    }

    private void Update()
    {
        // Uses unscaled time so that pausing the game or changing Time.timeScale does not hide
        // long frames.
        float frameMs = Time.unscaledDeltaTime * 1000f;
        m_frameCount++;
        if (frameMs > m_worstFrameMs)
        {
            m_worstFrameMs = frameMs;
        }

        // 读数是录制器上一帧的值。
        long instantiateCount = ReadLastFrame(0, out long instantiateMs);
        long destroyCount = ReadLastFrame(1, out long destroyMs);
        long simulateCount = ReadLastFrame(2, out long simulateMs);
        long allocCount = ReadLastFrame(3, out _);
        long collectCount = ReadLastFrame(4, out _);
        // An unbound recorder yields -1, and that is skipped here. ReadLastFrame clamps bound
        // readings to 0 or more, so only real counts are added.
        if (instantiateCount > 0) m_totalInstantiate += instantiateCount;
        if (destroyCount > 0) m_totalDestroy += destroyCount;

        // The comparison is inclusive: a delta of exactly 0.05 s gives 50 ms and is logged.
        if (frameMs >= LongFrameThresholdMs)
        {
            // This may return a cached count up to half a second old, or -1 when no ConstructionUI
            // exists.
            int children = SampleChildCount();
            StringBuilder sb = new StringBuilder(256);
            sb.Append("[帧探针] 长帧 ").Append(frameMs.ToString("F1")).Append(" ms");
            sb.Append(" | Instantiate ").Append(FormatCount(instantiateCount, instantiateMs));
            sb.Append(" | Destroy ").Append(FormatCount(destroyCount, destroyMs));
            sb.Append(" | Physics.Simulate ").Append(FormatCount(simulateCount, simulateMs));
            sb.Append(" | GC.Alloc ").Append(allocCount < 0 ? "未采到" : allocCount.ToString());
            sb.Append(" | GC.Collect ").Append(collectCount < 0 ? "未采到" : collectCount.ToString());
            sb.Append(" | ConstructionUI 子节点 ").Append(children);
            sb.Append(" | 已加载对象 ").Append(FormatObjectCount());
            Debug.Log(sb.ToString());
        }

        if (Time.unscaledTime >= m_nextSummaryAt)
        {
            // The next time is measured from now, not from the previous schedule, so a long frame
            // pushes all later summaries back.
            m_nextSummaryAt = Time.unscaledTime + SummaryIntervalSeconds;
            Debug.Log("[帧探针] 汇总："
                + "帧数 " + m_frameCount
                + " | 最长帧 " + m_worstFrameMs.ToString("F1")
                + " ms | Instantiate 累计 " + (m_recorderValid[0] ? m_totalInstantiate.ToString() : "未采到")
                + " | Destroy 累计 " + (m_recorderValid[1] ? m_totalDestroy.ToString() : "未采到")
                + " | 已加载对象 " + FormatObjectCount()
                + " | 引擎内存 " + (UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() / (1024L * 1024L)).ToString()
                + "/" + (UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong() / (1024L * 1024L)).ToString()
                + " MB | ConstructionUI 子节点 " + SampleChildCount()
            );
            // After this reset, the manual snapshot reports totals since the last summary, not
            // since startup.
            m_frameCount = 0;
            m_worstFrameMs = 0f;
            m_totalInstantiate = 0;
            m_totalDestroy = 0;
        }

        if (!m_startupReported)
        {
            // Setting the flag first ensures the availability line is written only once, on the
            // first frame, right after that frame's first summary.
            m_startupReported = true;
            // 最早的一行需要说清楚哪些采样口真正挂上了采样；否则后续全 -1 无从判断。
            ReportRecorderValidity();
        }

        if (EnableManualSnapshotKey && Input.GetKeyDown(SnapshotKey))
        {
            Debug.Log("[帧探针] 手动快照："
                + "ConstructionUI 子节点 " + SampleChildCount()
                + " | Instantiate 累计 " + CumulativeCount(0)
                + " | Destroy 累计 " + CumulativeCount(1)
                + " | 最长帧 " + m_worstFrameMs.ToString("F1") + " ms"
            );
        }
    }

    /// <summary>返回 Instantiate（0）或 Destroy（1）本汇总窗口内累计的样本数；读不到返回 -1。</summary>
    private long CumulativeCount(int index)
    {
        // Returns -1 for an index outside the array or a recorder that did not bind. Callers pass
        // only 0 (Instantiate) or 1 (Destroy).
        if (m_recorders == null || index >= m_recorders.Length || !m_recorderValid[index])
        {
            return -1;
        }
        return index == 0 ? m_totalInstantiate : m_totalDestroy;
    }

    private long ReadLastFrame(int index, out long elapsedMilliseconds)
    {
        elapsedMilliseconds = 0;
        // -1 marks an unbound recorder. FormatCount and the GC fields of the long-frame line show
        // it as the unavailable text.
        if (m_recorders == null || index >= m_recorders.Length || !m_recorderValid[index])
        {
            return -1;
        }
        Recorder recorder = m_recorders[index];
        long count = recorder.sampleBlockCount;
        long nanoseconds = recorder.elapsedNanoseconds;
        // The recorder already reports only the previous frame, so its values are used as is.
        // Integer division truncates. 1,999,999 ns becomes 1 ms, and any time under 1 ms shows as
        // 0.
        elapsedMilliseconds = nanoseconds / 1_000_000L;
        // A negative reading reports 0 rather than a negative count.
        return count >= 0 ? count : 0;
    }

    private static string FormatCount(long count, long milliseconds)
    {
        if (count < 0)
        {
            return "未采到";
        }
        // Milliseconds are already whole numbers, so the fixed one-decimal format always shows
        // ".0", as in "3 次/2.0 ms".
        return count.ToString() + " 次/" + ((double)milliseconds).ToString("F1") + " ms";
    }

    private string FormatObjectCount()
    {
        if (!m_objectCountValid)
        {
            return "未采到";
        }
        long value = m_objectCountRecorder.CurrentValue;
        // A negative CurrentValue is shown as the unavailable text rather than as a number.
        return value >= 0 ? value.ToString() : "未采到";
    }

    /// <summary>
    /// ConstructionUI 名下直接子节点数；找不到时为 -1。
    /// 0.5 秒才重数一次，避免每帧 FindObjectOfType 带来额外开销。
    /// </summary>
    private int SampleChildCount()
    {
        // Between refreshes the cached value is returned, which includes a cached -1.
        if (Time.unscaledTime < m_nextChildCountAt)
        {
            return m_lastChildCount;
        }
        m_nextChildCountAt = Time.unscaledTime + 0.5f;
        // Passing true includes inactive objects, so a hidden ConstructionUI is still counted.
        ConstructionUI ui = FindObjectOfType<ConstructionUI>(true);
        m_lastChildCount = ui == null ? -1 : ui.transform.childCount;
        return m_lastChildCount;
    }

    private void ReportRecorderValidity()
    {
        StringBuilder sb = new StringBuilder(128);
        sb.Append("[帧探针] Recorder 可用性：");
        for (int i = 0; i < m_recorders.Length; i++)
        {
            if (i > 0) sb.Append("，");
            // Each entry is labelled with the first candidate name, even when a later alternative
            // name was the one that bound.
            sb.Append(s_markerCandidates[i][0]).Append('=').Append(m_recorderValid[i] ? "可用" : "不可用");
        }
        Debug.Log(sb.ToString());
    }
}
