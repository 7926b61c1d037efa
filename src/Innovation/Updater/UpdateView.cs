/*
 * Plain data the UI reads: state, progress fraction, texts, and which buttons may show. Title and
 * Message default to empty strings, not null.
 */
namespace Innovation.Updater
{
    /// <summary>
    /// 界面显示数据：管理器每帧打包一份，界面不碰内部状态
    /// </summary>
    public sealed class UpdateView
    {
        public UpdateState State;
        public float Progress;
        public string Title = string.Empty;
        public string Message = string.Empty;

        public bool CanConfirm;
        public bool CanCancel;
    }
}
