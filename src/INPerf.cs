/*
 * Collects frame times, periodic memory readings and named phase timings into fixed-size static
 * buffers, and turns them into a log summary plus a CSV file on demand. Once measuring is on, a
 * hidden INPerfHost that survives scene loads is created, and its Update feeds OnFrame and
 * SampleMemoryLowFreq every frame. Callers bracket work with PhaseBegin/PhaseEnd or Phase, and
 * call Dump to report. The recording and dump methods first check Enabled, which resolves a cached
 * on/off state once and creates the host if needed. All state is static and unsynchronized, is
 * reset by Boot at startup, and the reporting methods share one StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;
using Debug = UnityEngine.Debug;

/// <summary>
/// INTo 的全局性能探针：量帧时间、内存与阶段耗时，写日志并留一份 CSV。
/// <para>开关：调试构建、Editor、或设置里的"性能探针"。</para>
/// <para>线程：只在主线程使用。</para>
/// </summary>
public static class INPerf
{
    /// <summary>
    /// 日志前缀。
    /// </summary>
    public const string LogPrefix = "[性能]";

    /// <summary>
    /// 帧时间环形缓冲容量。
    /// </summary>
    private const int FrameRingCapacity = 2048;

    /// <summary>
    /// 内存样本环形缓冲容量。
    /// </summary>
    private const int MemoryRingCapacity = 64;

    /// <summary>
    /// 阶段节点池容量。
    /// </summary>
    private const int PhaseCapacity = 64;

    /// <summary>
    /// 内存采样间隔（秒），避免每帧采样。
    /// </summary>
    private const float MemorySampleIntervalSeconds = 5f;

    /// <summary>
    /// CSV 保留最近几份，免得塞满玩家盘。
    /// </summary>
    private const int CsvRetainCount = 20;

    /// <summary>
    /// 帧时间环形缓冲写指针。
    /// </summary>
    private static int s_frameHead;

    /// <summary>
    /// 帧时间样本条数，最大 <see cref="FrameRingCapacity" />。
    /// </summary>
    private static int s_frameCount;

    /// <summary>
    /// 记录到的帧时间最大值。
    /// </summary>
    private static float s_frameWorstMs;

    /// <summary>
    /// 内存样本写指针。
    /// </summary>
    private static int s_memHead;

    /// <summary>
    /// 内存样本实际条数，最大 <see cref="MemoryRingCapacity" />。
    /// </summary>
    private static int s_memCount;

    /// <summary>
    /// 阶段嵌套深度，给 <see cref="PhaseBegin" /> 与 <see cref="PhaseEnd" /> 用。
    /// </summary>
    private static int s_depth;

    /// <summary>
    /// 0 未判定、1 开、2 关；改开关时把这里写回 0。
    /// </summary>
    private static int s_enabled;

    /// <summary>
    /// 宿主创建次数。
    /// </summary>
    private static int s_hostCreations;

    /// <summary>
    /// <see cref="INPerfHost" /> 实例，跨场景保留。
    /// </summary>
    private static INPerfHost s_host;

    /// <summary>
    /// 宿主对象建不出来就关掉，免得每次问 <see cref="Enabled" /> 都白做一次查找。
    /// </summary>
    private static bool s_hostFailed;

    /// <summary>
    /// 计量与 CSV 是否要做（构建开关 OR 设置开关）；一帧内 <c>Enabled</c> 问多次也不会重复 new 宿主。
    /// </summary>
    public static bool Enabled
    {
        // The state is resolved before it is checked because it starts at 0 after Boot or a
        // refresh; a host is only ensured when the state is 1, so a probe that is off never
        // creates a GameObject.
        get
        {
            ResolveEnabled();
            if (s_enabled == 1)
            {
                EnsureHost();
            }

            return s_enabled == 1;
        }
    }

    /// <summary>
    /// 帧时间指标，给 Dump 或对比图用。
    /// </summary>
    /// <returns>指标。</returns>
    public static FrameStats Stats
    {
        // Recomputes on every read, copying and sorting up to 2048 samples, and works even while
        // measuring is off.
        get { return ComputeStats(); }
    }

    /// <summary>
    /// 启动最早阶段跑一次，把缓存回到初始。
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Boot()
    {
        // SubsystemRegistration runs before any scene loads, so every cached value, including the
        // host reference and the phase registry, starts fresh each play session even when the
        // editor keeps static fields between sessions.
        s_host = null;
        s_hostFailed = false;
        s_hostCreations = 0;
        s_enabled = 0;
        s_depth = 0;
        s_frameHead = 0;
        s_frameCount = 0;
        s_frameWorstMs = 0f;
        s_memHead = 0;
        s_memCount = 0;
        // MinValue makes the first SampleMemoryLowFreq call take a sample at once instead of
        // waiting five seconds.
        s_nextMemoryAt = float.MinValue;
        s_phaseMap.Clear();
        s_phaseList.Clear();
    }

    /// <summary>
    /// 场景加载后再读一次开关，并确保宿主在。
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void BootAfterSceneLoad()
    {
        // Resolving here gives the first scene a host even if nothing reads Enabled; a state
        // resolved earlier is kept as it is.
        ResolveEnabled();
        EnsureHost();
    }

    /// <summary>
    /// 确保宿主还在；开计量时 Update 才有落脚点。
    /// </summary>
    private static void EnsureHost()
    {
        // Once creation has failed, this flag short-circuits every later call, including each
        // Enabled read, until Boot clears it.
        if (s_hostFailed || s_host != null)
        {
            return;
        }

        // This method never resolves the state itself, so it also returns while the state is still
        // 0.
        if (s_enabled != 1)
        {
            return;
        }

        GameObject hostObject = new GameObject("INPerfHost");
        // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
        // DontDestroyOnLoad keeps its Update running across scene loads.
        hostObject.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(hostObject);
        INPerfHost host = hostObject.AddComponent<INPerfHost>();
        // If the component can't be added, the bare object is destroyed and creation is not
        // retried until Boot.
        if (host == null)
        {
            s_hostFailed = true;
            UnityEngine.Object.Destroy(hostObject);
            return;
        }

        s_host = host;
        s_hostCreations++;
    }

    /// <summary>
    /// 一次性决定要不要量；问多次 <c>Enabled</c> 不会改主意。
    /// </summary>
    private static void ResolveEnabled()
    {
        // A nonzero state means the decision is already made; only Boot and RefreshEnabled put it
        // back to 0.
        if (s_enabled != 0)
        {
            return;
        }

        bool on;
        try
        {
            // Debug builds and the editor are always on; otherwise the settings switch is read
            // only when INSettings.VersionSelected is true.
            on = Debug.isDebugBuild
                 || Application.isEditor
                 || (INSettings.VersionSelected && INSettings.GetBool(INFeature.PerfProbe));
        }
        catch
        {
            // If reading settings throws, the decision falls back to the build type alone instead
            // of throwing out of a per-frame path.
            on = Debug.isDebugBuild || Application.isEditor;
        }

        s_enabled = on ? 1 : 2;
    }

    /// <summary>
    /// 设置改开关后调用，让计量立刻跟上新值。
    /// </summary>
    private static void RefreshEnabled()
    {
        // Clearing the state first forces ResolveEnabled to read the settings again; switching off
        // leaves any existing host alive, and the recorders then return early.
        s_enabled = 0;
        ResolveEnabled();
        if (s_enabled == 1)
        {
            EnsureHost();
        }
    }

    /// <summary>
    /// 阶段开始；同名阶段只记为一条，最后 <see cref="PhaseEnd" /> 结账。
    /// </summary>
    /// <param name="name">阶段名。</param>
    public static void PhaseBegin(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        EnsureHost();
        if (!Enabled)
        {
            return;
        }

        // Beginning a name again reuses its node: the start time and depth are overwritten, so the
        // next End times only the latest Begin.
        PhaseNode node = GetOrCreatePhase(name);
        node.Running = true;
        // Depth is the nesting level at Begin; e.g. a phase begun inside one open phase gets depth
        // 1 and is indented two spaces in the report.
        node.Depth = s_depth;
        node.StartTicks = Stopwatch.GetTimestamp();
        s_depth++;
    }

    /// <summary>
    /// 阶段结束；没 <see cref="PhaseBegin" /> 或名字不匹配时静默跳过，不崩流程。
    /// </summary>
    /// <param name="name">阶段名。</param>
    public static void PhaseEnd(string name)
    {
        if (string.IsNullOrEmpty(name) || !Enabled)
        {
            return;
        }

        PhaseNode node;
        // Unknown names and phases already ended are ignored without touching the depth, so an
        // extra End does not change the nesting.
        if (!s_phaseMap.TryGetValue(name, out node) || !node.Running)
        {
            return;
        }

        double ms = TicksToMilliseconds(Stopwatch.GetTimestamp() - node.StartTicks);
        node.Running = false;
        node.LastMs = ms;
        node.TotalMs += ms;
        node.Count++;
        if (ms > node.MaxMs)
        {
            node.MaxMs = ms;
        }

        // Floored at 0 so the shared depth counter never goes negative.
        if (s_depth > 0)
        {
            s_depth--;
        }
    }

    /// <summary>
    /// 用 using 包住 Begin/End，少忘记写 End。
    /// </summary>
    /// <param name="name">阶段名。</param>
    /// <returns>作用域，Dispose 时自动 PhaseEnd。</returns>
    public static PhaseScope Phase(string name)
    {
        // The scope is returned even when measuring is off or the name is empty; its Dispose then
        // hits PhaseEnd's early returns.
        PhaseBegin(name);
        return new PhaseScope(name);
    }

    /// <summary>
    /// 按名取阶段节点，没有就分配进名册。
    /// </summary>
    /// <param name="name">阶段名。</param>
    /// <returns>阶段节点。</returns>
    private static PhaseNode GetOrCreatePhase(string name)
    {
        PhaseNode node;
        // The map gives lookup by name, and the list keeps the order of first Begin, which is the
        // order in the report and the CSV.
        if (s_phaseMap.TryGetValue(name, out node))
        {
            return node;
        }

        node = new PhaseNode(name);
        s_phaseMap.Add(name, node);
        s_phaseList.Add(node);
        return node;
    }

    /// <summary>
    /// 将 Stopwatch 刻度换成毫秒。
    /// </summary>
    /// <param name="ticks">刻度。</param>
    /// <returns>毫秒。</returns>
    private static double TicksToMilliseconds(long ticks)
    {
        // Stopwatch.Frequency is ticks per second; e.g. at 10,000,000 ticks per second, 25,000
        // ticks gives 25,000 × 1000 / 10,000,000 = 2.5 ms.
        return ticks * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>
    /// 每帧记一刀（只放主线程）；不量就不写，不查表也不读档。
    /// </summary>
    /// <param name="unscaledDeltaMs">上一帧时间 ms。</param>
    public static void OnFrame(float unscaledDeltaMs)
    {
        if (!Enabled)
        {
            return;
        }

        // The head points at the next slot to write, so once 2048 frames are stored each new frame
        // overwrites the oldest.
        s_frameRing[s_frameHead] = unscaledDeltaMs;
        s_frameHead++;
        if (s_frameHead >= FrameRingCapacity)
        {
            s_frameHead = 0;
        }

        // The count stops at capacity, which is how ComputeStats knows how many slots are valid.
        if (s_frameCount < FrameRingCapacity)
        {
            s_frameCount++;
        }

        // This is a running maximum since Boot, kept apart from the ring window that ComputeStats
        // uses for WorstMs.
        if (unscaledDeltaMs > s_frameWorstMs)
        {
            s_frameWorstMs = unscaledDeltaMs;
        }
    }

    /// <summary>
    /// 低频采样内存：每 <see cref="MemorySampleIntervalSeconds" /> 秒记一条，并重新读一次开关。
    /// </summary>
    public static void SampleMemoryLowFreq()
    {
        if (!Enabled)
        {
            return;
        }

        float now = Time.unscaledTime;
        // Update calls this every frame; the time check limits Profiler reads to one every five
        // unscaled seconds, whatever Time.timeScale is.
        if (now < s_nextMemoryAt)
        {
            return;
        }

        s_nextMemoryAt = now + MemorySampleIntervalSeconds;
        // The five parallel arrays share one index, so a sample's time and its four sizes always
        // sit in the same slot; 64 slots hold about 320 seconds of history.
        int i = s_memHead;
        s_memAt[i] = now;
        s_memMonoHeap[i] = Profiler.GetMonoHeapSizeLong();
        s_memMonoUsed[i] = Profiler.GetMonoUsedSizeLong();
        s_memTotal[i] = Profiler.GetTotalAllocatedMemoryLong();
        s_memReserved[i] = Profiler.GetTotalReservedMemoryLong();
        s_memHead = (i + 1) % MemoryRingCapacity;
        if (s_memCount < MemoryRingCapacity)
        {
            s_memCount++;
        }

        // Rereading the switch here lets turning it off in settings take effect within one sample
        // interval; once off, this method returns before reaching this line.
        RefreshEnabled();
    }

    /// <summary>
    /// 出成绩：写进日志、再写一份 CSV 留底。
    /// </summary>
    /// <param name="reason">进战、推理等场景标记。</param>
    public static void Dump(string reason)
    {
        if (!Enabled)
        {
            return;
        }

        // The report is built and logged before WriteCsv runs, because WriteCsv clears the same
        // builder and reuses it for the file contents.
        s_sb.Length = 0;
        AppendReport(s_sb, reason);
        Debug.Log(s_sb.ToString());
        WriteCsv(reason);
    }

    /// <summary>
    /// 拼中文摘要，写进日志用。
    /// </summary>
    /// <param name="sb">拼好的日志。</param>
    /// <param name="reason">场景标记。</param>
    public static void AppendReport(StringBuilder sb, string reason)
    {
        // A null or empty reason is shown as the default label.
        sb.Append(LogPrefix).Append(' ').Append(string.IsNullOrEmpty(reason) ? "快照" : reason).Append('\n');

        FrameStats stats = ComputeStats();
        sb.Append(LogPrefix).Append(" 帧：采样 ").Append(stats.SampleCount)
            .Append(" | 均值 ").Append(stats.AverageMs.ToString("F2", CultureInfo.InvariantCulture))
            .Append(" ms | P50 ").Append(stats.P50Ms.ToString("F2", CultureInfo.InvariantCulture))
            .Append(" ms | P95 ").Append(stats.P95Ms.ToString("F2", CultureInfo.InvariantCulture))
            .Append(" ms | P99 ").Append(stats.P99Ms.ToString("F2", CultureInfo.InvariantCulture))
            .Append(" ms | 最长 ").Append(stats.WorstMs.ToString("F2", CultureInfo.InvariantCulture))
            .Append(" ms | 1% Low ").Append(stats.OnePercentLowMs.ToString("F2", CultureInfo.InvariantCulture))
            .Append(" ms\n");

        if (s_memCount > 0)
        {
            // The newest sample sits just behind the write head; adding the capacity keeps the
            // index non-negative, e.g. head 0 gives (0 - 1 + 64) % 64 = 63.
            int lastIndex = (s_memHead - 1 + MemoryRingCapacity) % MemoryRingCapacity;
            sb.Append(LogPrefix).Append(" 内存：Mono 已用 ").Append(ToMegabytes(s_memMonoUsed[lastIndex]))
                .Append(" / 堆 ").Append(ToMegabytes(s_memMonoHeap[lastIndex])).Append(" MB | 引擎总计 ")
                .Append(ToMegabytes(s_memTotal[lastIndex])).Append(" / 保留 ")
                .Append(ToMegabytes(s_memReserved[lastIndex])).Append(" MB | 采样点 ").Append(s_memCount).Append('\n');
        }
        else
        {
            sb.Append(LogPrefix).Append(" 内存：尚未采样（间隔 ")
                .Append(MemorySampleIntervalSeconds.ToString("F0", CultureInfo.InvariantCulture)).Append(" 秒）\n");
        }

        sb.Append(LogPrefix).Append(" 阶段：");
        if (s_phaseList.Count == 0)
        {
            sb.Append("（无）\n");
            return;
        }

        sb.Append('\n');
        for (int i = 0; i < s_phaseList.Count; i++)
        {
            PhaseNode node = s_phaseList[i];
            // Indentation goes before the prefix, at two spaces per nesting level recorded at the
            // phase's last Begin.
            for (int d = 0; d < node.Depth; d++)
            {
                sb.Append("  ");
            }

            sb.Append(LogPrefix).Append("   ").Append(node.Name).Append(" ── 累计 ")
                .Append(node.TotalMs.ToString("F1", CultureInfo.InvariantCulture)).Append(" ms | 最后一次 ")
                .Append(node.LastMs.ToString("F1", CultureInfo.InvariantCulture)).Append(" ms | 最长 ")
                .Append(node.MaxMs.ToString("F1", CultureInfo.InvariantCulture)).Append(" ms | 次数 ")
                .Append(node.Count).Append(node.Running ? " | 进行中" : string.Empty).Append('\n');
        }
    }

    /// <summary>
    /// 写一份 UTF-8（不带 BOM）的 CSV。
    /// </summary>
    /// <param name="reason">场景标记。</param>
    private static void WriteCsv(string reason)
    {
        try
        {
            string directory = Path.Combine(Application.persistentDataPath, "INPerf");
            Directory.CreateDirectory(directory);
            // Fixed-width digits make file names sort by time for TrimCsvFiles; two dumps in the
            // same second share a name, and the later write replaces the file.
            string fileName = "INPerf_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv";
            string path = Path.Combine(directory, fileName);

            s_sb.Length = 0;
            // A comment line with the reason comes first, then section,name,value rows; memory and
            // phase rows pack several numbers into the value column, separated by slashes.
            s_sb.Append("# reason,").Append(EscapeCsv(reason)).Append('\n');
            s_sb.Append("section,name,value\n");

            FrameStats stats = ComputeStats();
            s_sb.Append("frame,sampleCount,").Append(stats.SampleCount).Append('\n');
            s_sb.Append("frame,averageMs,").Append(stats.AverageMs.ToString("F3", CultureInfo.InvariantCulture)).Append('\n');
            s_sb.Append("frame,p50Ms,").Append(stats.P50Ms.ToString("F3", CultureInfo.InvariantCulture)).Append('\n');
            s_sb.Append("frame,p95Ms,").Append(stats.P95Ms.ToString("F3", CultureInfo.InvariantCulture)).Append('\n');
            s_sb.Append("frame,p99Ms,").Append(stats.P99Ms.ToString("F3", CultureInfo.InvariantCulture)).Append('\n');
            s_sb.Append("frame,worstMs,").Append(stats.WorstMs.ToString("F3", CultureInfo.InvariantCulture)).Append('\n');
            s_sb.Append("frame,onePercentLowMs,").Append(stats.OnePercentLowMs.ToString("F3", CultureInfo.InvariantCulture)).Append('\n');

            for (int i = 0; i < s_memCount; i++)
            {
                // Walks from oldest to newest; adding twice the capacity keeps the sum
                // non-negative. E.g. head 10 and count 64 map i 0 to slot 10, the oldest; head 3
                // and count 3 map i 0 to slot 0.
                int index = (s_memHead - s_memCount + i + MemoryRingCapacity * 2) % MemoryRingCapacity;
                // Each row holds the time in seconds, then Mono used/Mono heap/total
                // allocated/total reserved, in bytes.
                s_sb.Append("memory,").Append(s_memAt[index].ToString("F1", CultureInfo.InvariantCulture)).Append('s')
                    .Append(',').Append(s_memMonoUsed[index]).Append('/').Append(s_memMonoHeap[index])
                    .Append('/').Append(s_memTotal[index]).Append('/').Append(s_memReserved[index]).Append('\n');
            }

            for (int i = 0; i < s_phaseList.Count; i++)
            {
                PhaseNode node = s_phaseList[i];
                // The value is total ms/number of Ends/longest ms.
                s_sb.Append("phase,").Append(EscapeCsv(node.Name)).Append(',')
                    .Append(node.TotalMs.ToString("F3", CultureInfo.InvariantCulture)).Append('/')
                    .Append(node.Count).Append('/').Append(node.MaxMs.ToString("F3", CultureInfo.InvariantCulture)).Append('\n');
            }

            // UTF8Encoding(false) writes no byte order mark; old files are trimmed only after a
            // successful write.
            File.WriteAllText(path, s_sb.ToString(), new UTF8Encoding(false));
            TrimCsvFiles(directory);
            Debug.Log(LogPrefix + " CSV 已写出：" + path);
        }
        catch (Exception ex)
        {
            // Any IO or permission error is logged and swallowed, so Dump does not throw to its
            // caller.
            Debug.Log(LogPrefix + " CSV 写出失败（已忽略）：" + ex.Message);
        }
    }

    /// <summary>
    /// 字节转 MB 字符串。
    /// </summary>
    /// <param name="bytes">字节。</param>
    /// <returns>保留一位小数的 MB。</returns>
    private static string ToMegabytes(long bytes)
    {
        // Binary megabytes, e.g. 52,428,800 bytes gives "50.0".
        return (bytes / (1024.0 * 1024.0)).ToString("F1", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 删掉字典序靠前的旧 CSV，磁盘留个样子即可。
    /// </summary>
    /// <param name="directory">目录。</param>
    private static void TrimCsvFiles(string directory)
    {
        try
        {
            string[] files = Directory.GetFiles(directory, "INPerf_*.csv");
            if (files.Length <= CsvRetainCount)
            {
                return;
            }

            // The ordinal sort puts the oldest timestamps first; e.g. with 23 files, indices 0 to
            // 2 are deleted and the newest 20 stay.
            Array.Sort(files, StringComparer.Ordinal);
            for (int i = 0; i < files.Length - CsvRetainCount; i++)
            {
                File.Delete(files[i]);
            }
        }
        catch (Exception ex)
        {
            // A failed delete ends the loop, and the remaining old files wait for the next dump.
            Debug.Log(LogPrefix + " CSV 清理失败（已忽略）：" + ex.Message);
        }
    }

    /// <summary>
    /// 给含逗号引号的字段外包双引号，Excel 才不会把一列错分成两列。
    /// </summary>
    /// <param name="value">原文。</param>
    /// <returns>转义后。</returns>
    private static string EscapeCsv(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Fields with no comma or quote pass through unchanged; otherwise quotes are doubled and
        // the whole value is wrapped, e.g. a,"b" becomes "a,""b""".
        if (value.IndexOf(',') < 0 && value.IndexOf('"') < 0)
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// 从环形缓冲里拷一份排序，算均值和分位。
    /// </summary>
    /// <returns>指标。</returns>
    private static FrameStats ComputeStats()
    {
        FrameStats result = new FrameStats();
        int count = s_frameCount;
        result.SampleCount = count;
        if (count == 0)
        {
            return result;
        }

        // This is the index of the oldest valid sample, e.g. head 5 with count 2048 gives 5, and
        // head 5 with count 5 gives 0.
        int start = (s_frameHead - count + FrameRingCapacity) % FrameRingCapacity;
        double sum = 0;
        for (int i = 0; i < count; i++)
        {
            float value = s_frameRing[(start + i) % FrameRingCapacity];
            // Sorting a scratch copy leaves the ring in arrival order for later writes and calls.
            s_frameScratch[i] = value;
            sum += value;
        }

        Array.Sort(s_frameScratch, 0, count);
        result.AverageMs = (float)(sum / count);
        // Percentiles are read by rank with no interpolation: with 2048 samples, P95 is sorted
        // index (int)(2048 × 0.95) = 1945.
        result.P50Ms = s_frameScratch[PercentileIndex(count, 0.50)];
        result.P95Ms = s_frameScratch[PercentileIndex(count, 0.95)];
        result.P99Ms = s_frameScratch[PercentileIndex(count, 0.99)];
        result.WorstMs = s_frameScratch[count - 1];

        // 1% Low averages the slowest count/100 frames, at least one; 2048 samples average the top
        // 20, and under 100 samples it equals WorstMs.
        int lowCount = count / 100;
        if (lowCount < 1)
        {
            lowCount = 1;
        }

        double lowSum = 0;
        for (int i = count - lowCount; i < count; i++)
        {
            lowSum += s_frameScratch[i];
        }

        result.OnePercentLowMs = (float)(lowSum / lowCount);
        return result;
    }

    /// <summary>
    /// 分位值下标，夹在 0～count-1 之间。
    /// </summary>
    /// <param name="count">条数。</param>
    /// <param name="percentile">0～1。</param>
    /// <returns>下标。</returns>
    private static int PercentileIndex(int count, double percentile)
    {
        // The cast truncates toward zero; e.g. count 10 at 0.99 gives 9, and 1.0 gives 10, which
        // is clamped to 9.
        int index = (int)(count * percentile);
        if (index < 0)
        {
            index = 0;
        }

        if (index > count - 1)
        {
            index = count - 1;
        }

        return index;
    }

    private static readonly float[] s_frameRing = new float[FrameRingCapacity];
    /// <summary>
    /// The scratch array has the ring's size, so any valid count can be sorted without allocating.
    /// </summary>
    private static readonly float[] s_frameScratch = new float[FrameRingCapacity];
    private static readonly long[] s_memMonoHeap = new long[MemoryRingCapacity];
    private static readonly long[] s_memMonoUsed = new long[MemoryRingCapacity];
    private static readonly long[] s_memTotal = new long[MemoryRingCapacity];
    private static readonly long[] s_memReserved = new long[MemoryRingCapacity];
    private static readonly float[] s_memAt = new float[MemoryRingCapacity];
    private static float s_nextMemoryAt = float.MinValue;
    /// <summary>
    /// PhaseCapacity only presizes these collections; more distinct names are still added.
    /// </summary>
    private static readonly Dictionary<string, PhaseNode> s_phaseMap = new Dictionary<string, PhaseNode>(PhaseCapacity);
    private static readonly List<PhaseNode> s_phaseList = new List<PhaseNode>(PhaseCapacity);
    private static readonly StringBuilder s_sb = new StringBuilder(4096);

    /// <summary>
    /// 一段采样窗的帧时间统计。
    /// </summary>
    public struct FrameStats
    {
        /// <summary>
        /// 缓冲里有效帧数。
        /// </summary>
        public int SampleCount;

        /// <summary>
        /// 算术平均毫秒。
        /// </summary>
        public float AverageMs;

        /// <summary>
        /// P50 毫秒。
        /// </summary>
        public float P50Ms;

        /// <summary>
        /// P95 毫秒。
        /// </summary>
        public float P95Ms;

        /// <summary>
        /// P99 毫秒。
        /// </summary>
        public float P99Ms;

        /// <summary>
        /// 窗内最长帧。
        /// </summary>
        public float WorstMs;

        /// <summary>
        /// 1% Low，窗内最慢的 1% 帧的平均毫秒。
        /// </summary>
        public float OnePercentLowMs;

        /// <summary>
        /// Uses the same fields and formats as the frame line in AppendReport, with the invariant
        /// culture so decimals always use a period.
        /// </summary>
        public override string ToString()
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            return "采样 " + SampleCount
                            + " | 均值 " + AverageMs.ToString("F2", invariant)
                            + " | P50 " + P50Ms.ToString("F2", invariant)
                            + " | P95 " + P95Ms.ToString("F2", invariant)
                            + " | P99 " + P99Ms.ToString("F2", invariant)
                            + " | 最长 " + WorstMs.ToString("F2", invariant)
                            + " | 1% Low " + OnePercentLowMs.ToString("F2", invariant) + " ms";
        }
    }

    /// <summary>
    /// using (INPerf.Phase("X")) 专用，保证就算抛异常也有 End。
    /// </summary>
    public readonly struct PhaseScope : IDisposable
    {
        private readonly string m_name;

        internal PhaseScope(string name)
        {
            m_name = name;
        }

        public void Dispose()
        {
            // Ends by name, so it closes whichever node has that name and does nothing if that
            // node has already ended.
            INPerf.PhaseEnd(m_name);
        }
    }

    /// <summary>
    /// 阶段名册上的一条。
    /// </summary>
    private sealed class PhaseNode
    {
        /// <summary>
        /// 阶段名。
        /// </summary>
        public string Name;

        /// <summary>
        /// 嵌套深度，日志缩进用。
        /// </summary>
        public int Depth;

        /// <summary>
        /// Stopwatch 起点刻度。
        /// </summary>
        public long StartTicks;

        /// <summary>
        /// 是否仍在 Begin～End 之间。
        /// </summary>
        public bool Running;

        /// <summary>
        /// 累计毫秒（只统计 End 过的部分）。
        /// </summary>
        public double TotalMs;

        /// <summary>
        /// 单次最长毫秒。
        /// </summary>
        public double MaxMs;

        /// <summary>
        /// 最近一次 Begin～End 毫秒。
        /// </summary>
        public double LastMs;

        /// <summary>
        /// End 次数。
        /// </summary>
        public int Count;

        public PhaseNode(string name)
        {
            Name = name;
            Depth = 0;
            StartTicks = 0;
            Running = false;
            TotalMs = 0;
            MaxMs = 0;
            LastMs = 0;
            Count = 0;
        }
    }
}
