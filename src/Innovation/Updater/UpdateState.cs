namespace Innovation.Updater
{
    /// <summary>
    /// 更新器的阶段；UpdateUI 在 Idle 与 Checking 之外都打开窗口。
    /// </summary>
    public enum UpdateState
    {
        // 0，新建的 UpdateView 保持窗口关闭
        Idle = 0,
        Checking,
        Prompt,
        Downloading,
        Verifying,
        Ready,
        Failed
    }
}
