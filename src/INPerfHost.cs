using UnityEngine;

/// <summary>
/// <see cref="INPerf" /> 的 Update 寄生对象；开计量时场景里才会有它。
/// </summary>
public sealed class INPerfHost : MonoBehaviour
{
    /// <summary>
    /// 每帧喂帧时间，并顺手叫一声低频内存采样。
    /// </summary>
    private void Update()
    {
        // Scaled by 1000 to milliseconds; the unscaled delta keeps pause and slow motion out of
        // the frame times.
        INPerf.OnFrame(Time.unscaledDeltaTime * 1000f);
        INPerf.SampleMemoryLowFreq();
    }
}
