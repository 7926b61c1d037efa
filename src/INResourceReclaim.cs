/*
 * Decides, each time a caller asks, whether to run Resources.UnloadUnusedAssets, from a settings
 * switch and a minimum interval compared with an elapsed time the caller supplies; nothing here
 * records the last unload. When deferral is on and a MonoBehaviour is given, the unload runs one
 * frame later in a coroutine on it; otherwise it runs during the call. Each unload is timed as an
 * INPerf phase. Settings reads that throw fall back to enabled, 1800 seconds and deferred.
 */
using System;
using System.Collections;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// 资源卸载：<see cref="Resources.UnloadUnusedAssets" /> 是低频手段，不能每帧调；
/// 过了设置里的间隔才发起一次。
/// </summary>
public static class INResourceReclaim
{
    /// <summary>
    /// 设置里没存过间隔时的兜底值，即 30 分钟。
    /// </summary>
    private const float FallbackIntervalSeconds = 1800f;

    /// <summary>
    /// 资源卸载总开关。
    /// </summary>
    public static bool Enabled
    {
        get
        {
            try
            {
                return INSettings.GetBool(INFeature.ResourceReclaimEnabled);
            }
            catch
            {
                // If settings can't be read, reclaiming stays on.
                return true;
            }
        }
    }

    /// <summary>
    /// 检查间隔（秒）；设置里不是正数时用兜底值。
    /// </summary>
    public static float IntervalSeconds
    {
        get
        {
            try
            {
                float saved = INSettings.GetFloat(INFeature.ResourceReclaimIntervalSeconds);
                // Zero or negative saved values count as unset, e.g. 0 gives 1800.
                return saved > 0 ? saved : FallbackIntervalSeconds;
            }
            catch
            {
                return FallbackIntervalSeconds;
            }
        }
    }

    /// <summary>
    /// 是否推迟到下一帧再卸。
    /// </summary>
    public static bool DeferNextFrame
    {
        get
        {
            try
            {
                return INSettings.GetBool(INFeature.ResourceReclaimDeferNextFrame);
            }
            catch
            {
                return true;
            }
        }
    }

    /// <summary>
    /// 若开关开、且过了间隔，发起一次资源卸载；<paramref name="host" /> 有时用下一帧挂，没时回退同帧。
    /// </summary>
    /// <param name="elapsedSeconds">已经过时间。</param>
    /// <param name="host">用来跑协程的脚本；为空时同帧卸载。</param>
    /// <returns>真的安排了卸载返回 true。</returns>
    public static bool TryMaybe(float elapsedSeconds, MonoBehaviour host = null)
    {
        if (!Enabled)
        {
            return false;
        }

        float interval = IntervalSeconds;
        // The test is strictly greater: with the default, exactly 1800 elapsed seconds does not
        // unload, but 1800.5 does.
        if (elapsedSeconds <= interval)
        {
            return false;
        }

        // Deferring needs a host to run the coroutine, so without one the unload runs now.
        if (DeferNextFrame && host != null)
        {
            host.StartCoroutine(UnloadNextFrame());
            // True means scheduled; the unload happens next frame, and not at all if the host's
            // GameObject is destroyed or deactivated first.
            return true;
        }

        UnloadNow();
        return true;
    }

    /// <summary>
    /// 立即卸载，并在 <see cref="INPerf" /> 里记一段"资源回收"阶段。
    /// </summary>
    private static void UnloadNow()
    {
        INPerf.PhaseBegin("资源回收");
        // The returned operation is not awaited, so the phase times only this call.
        Resources.UnloadUnusedAssets();
        INPerf.PhaseEnd("资源回收");
    }

    /// <summary>
    /// 等一帧再卸载。
    /// </summary>
    private static IEnumerator UnloadNextFrame()
    {
        // Yielding null resumes the coroutine on the next frame.
        yield return null;
        UnloadNow();
    }
}
