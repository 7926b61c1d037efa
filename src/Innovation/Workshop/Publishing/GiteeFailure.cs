namespace Innovation.Workshop.Publishing
{
    /// <summary>Gitee 调用失败的分类（见 <see cref="GiteeApiException.ClassifyStatus"/>）。</summary>
    public enum GiteeFailure
    {
        None = 0,
        /// <summary>401 / 403：令牌无效或权限不足。</summary>
        Unauthorized,
        /// <summary>404：仓库、分支或路径不存在。</summary>
        NotFound,
        /// <summary>400 / 409 / 422：已存在或内容冲突。</summary>
        Conflict,
        /// <summary>没拿到响应或已取消。</summary>
        Network,
        /// <summary>其他一切。</summary>
        Unexpected
    }
}
