namespace Innovation.OmniBlock
{
    // 触发方式：存档里按 0..5 的整数保存，顺序不可改。
    public enum OmniTrigger
    {
        EveryFixed,     // 每物理帧
        EveryFrame,     // 每帧
        OnStart,        // 启动时
        EveryNFrames,   // 每 N 物理帧
        OnTouch,        // 点击触发
        Manual,         // 手动
    }

    // 权限等级：有序，高一级通过所有低级闸门（Read < Control < World）。
    public enum OmniPermission
    {
        Read,
        Control,
        World,
    }

    // 脚本日志级别。
    public enum OmniLogLevel
    {
        Info,
        Warn,
        Error,
    }
}
