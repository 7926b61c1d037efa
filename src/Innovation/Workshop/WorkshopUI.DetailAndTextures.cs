/*
 * Builds the workshop pack detail page at runtime and keeps the cover and avatar textures that
 * this page and the list rows display. OpenDetail records the pack in m_detailPack and calls
 * PopulateDetail, which rebuilds every row under m_detailContent and starts any cover or avatar
 * downloads. Downloads run as FetchTexture coroutines that fill a size-limited full-image cache
 * ordered by last use, derive thumbnails from it, and then hand those thumbnails to RawImages
 * registered as waiters. m_detailPack is shared state: completed downloads compare its CoverUrl
 * with their URL before touching the cover, so closing or switching the page stops late results
 * from landing on it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using Innovation.Workshop.Core;
using Innovation.Workshop.Identity;

namespace Innovation.Workshop
{
    // 工坊 UI：包详情页（运行时动态构建）与封面 / 头像纹理缓存。
    public partial class WorkshopUI
    {
        // ---------------- 包详情页（运行时构建）----------------

        private void OpenDetail(WorkshopPackInfo pack)
        {
            if (pack == null || m_detailRoot == null)
                return;
            m_detailPack = pack;
            // Building errors are logged and swallowed, so the page still opens with whatever rows
            // were created before the failure.
            try { PopulateDetail(pack); }
            catch (Exception ex) { Debug.LogError("[工坊UI] 详情页构建失败: " + ex); }
            m_detailRoot.SetActive(true);
            if (m_detailScroll != null)
            {
                // Stopping inertia and setting the normalized position to 1 puts the view at the
                // top, so a new pack never opens at the previous pack's scroll offset.
                m_detailScroll.StopMovement();
                m_detailScroll.verticalNormalizedPosition = 1f;
            }
        }

        private void CloseDetail()
        {
            // Clearing the pack matters beyond hiding: FetchTexture checks m_detailPack before
            // writing the cover or its hint, so a download that finishes after closing changes
            // nothing on the page.
            m_detailPack = null;
            if (m_detailRoot != null)
                m_detailRoot.SetActive(false);
        }

        private void InstallFromDetail()
        {
            // The pack is copied to a local first because CloseDetail nulls m_detailPack before
            // Install runs.
            WorkshopPackInfo pack = m_detailPack;
            if (pack == null)
                return;
            CloseDetail();
            Install(pack);
        }

        private void PopulateDetail(WorkshopPackInfo pack)
        {
            // Old rows are removed with Object.Destroy, which takes effect at the end of the
            // frame, so they are still children during the rest of this call.
            ClearChildren(m_detailContent);

            // 封面行：封面图 + 提示文字（+ 作者头像）。
            GameObject cover = NewUI("Cover", m_detailContent);
            HorizontalLayoutGroup coverRow = cover.AddComponent<HorizontalLayoutGroup>();
            coverRow.childControlWidth = true;
            coverRow.childControlHeight = true;
            coverRow.childForceExpandWidth = false;
            coverRow.childForceExpandHeight = false;
            coverRow.spacing = 12f;
            GameObject coverImageObject = NewUI("CoverImage", cover.transform);
            m_detailCover = coverImageObject.AddComponent<RawImage>();
            m_detailCover.color = Color.white;
            LayoutElement coverLayout = coverImageObject.AddComponent<LayoutElement>();
            coverLayout.preferredWidth = 320f;
            coverLayout.minWidth = 320f;
            coverLayout.preferredHeight = 180f;
            coverLayout.minHeight = 180f;
            m_detailCoverHint = NewText("CoverHint", cover.transform, 15f, TextAlignmentOptions.TopLeft);
            m_detailCoverHint.color = DimTextColor;
            m_detailCoverHint.enableWordWrapping = true;
            LayoutElement coverHintLayout = m_detailCoverHint.gameObject.AddComponent<LayoutElement>();
            coverHintLayout.flexibleWidth = 1f;
            // Without a cover URL the image row is collapsed to zero height and hidden, leaving
            // only the hint text.
            if (string.IsNullOrEmpty(pack.CoverUrl))
            {
                coverLayout.preferredHeight = 0f;
                coverLayout.minHeight = 0f;
                m_detailCover.gameObject.SetActive(false);
                m_detailCoverHint.text = L("（这个包没有封面）", "(no cover for this pack)");
            }
            else
            {
                // The texture is cleared so the previous pack's cover does not show while loading.
                // On a cache hit, LoadTexture sets the texture and empties the hint at once.
                m_detailCover.texture = null;
                m_detailCoverHint.text = L("封面加载中…", "loading cover...");
                LoadTexture(pack.CoverUrl, m_detailCover);
            }

            // 作者工坊头像（只有解析到了才放）
            string avatarUrl = ResolveAvatarUrl(pack);
            // The local profile avatar is only read when no URL was resolved, so a local and a
            // remote avatar never both apply.
            Texture2D avatarLocal = null;
            // 自己的包却没有 AvatarUrl：直接读本地档案里的头像
            if (string.IsNullOrEmpty(avatarUrl) && IsMinePack(pack))
                avatarLocal = LoadLocalAvatarTexture();
            if (!string.IsNullOrEmpty(avatarUrl) || avatarLocal != null)
            {
                GameObject avatarObject = NewUI("Avatar", cover.transform);
                m_detailAvatar = avatarObject.AddComponent<RawImage>();
                LayoutElement avatarLayout = avatarObject.AddComponent<LayoutElement>();
                avatarLayout.preferredWidth = 96f;
                avatarLayout.minWidth = 96f;
                avatarLayout.preferredHeight = 96f;
                avatarLayout.minHeight = 96f;
                if (avatarLocal != null)
                {
                    m_detailAvatar.texture = avatarLocal;
                    m_detailAvatar.color = Color.white;
                }
                else
                {
                    // A faint white is a placeholder until ApplyThumb sets the thumbnail and turns
                    // the color fully white.
                    m_detailAvatar.color = new Color(1f, 1f, 1f, 0.08f);
                    LoadRowTexture(avatarUrl, m_detailAvatar);
                }
            }
            else
            {
                // Reset so the field does not keep pointing at the avatar of a previously shown
                // pack, whose object was destroyed with the old rows.
                m_detailAvatar = null;
            }

            // An empty name falls back to the Id. Most fields below show a localized placeholder
            // instead of an empty value.
            AddDetailLine(L("名称", "Name"), string.IsNullOrEmpty(pack.Name) ? pack.Id : pack.Name);
            AddDetailLine(L("版本", "Version"), pack.Version ?? "?");
            AddDetailLine(L("ID", "ID"), pack.Id ?? "?");
            AddDetailLine(L("作者", "Author"), string.IsNullOrEmpty(pack.Author) ? L("未知作者", "unknown") : pack.Author);
            if (!string.IsNullOrEmpty(pack.DevId))
                AddDetailLine(L("开发者 ID", "devId"), pack.DevId);
            if (!string.IsNullOrEmpty(pack.ComponentCode))
                AddDetailLine(L("组件码", "component code"), pack.ComponentCode);
            AddDetailLine(L("简介", "Summary"), string.IsNullOrEmpty(pack.Summary) ? L("（无）", "(none)") : pack.Summary);
            AddDetailLine(L("大小", "Size"), FormatSize(pack.Size));
            AddDetailLine(L("适配版本", "BP variant"), BpVariantFullLabel(pack.BpVersion));
            // The save-pack flag wins over ContentType. Only "addon", compared case-insensitively,
            // counts as a plugin, and anything else is shown as other or unlabeled.
            AddDetailLine(L("内容类型", "Content type"),
                pack.IsSavePack
                    ? L("存档包", "save pack")
                    : string.Equals(pack.ContentType, "addon", StringComparison.OrdinalIgnoreCase)
                        ? L("插件包", "addon")
                        : L("其他 / 未标注", "other / unlabeled"));
            AddDetailLine(L("更新时间", "Updated"), string.IsNullOrEmpty(pack.UpdatedAt) ? L("（未提供）", "(not provided)") : pack.UpdatedAt);
            AddDetailLine(L("标签", "Tags"), pack.Tags == null || pack.Tags.Length == 0 ? L("（无）", "(none)") : string.Join("、", pack.Tags));
            AddDetailLine(L("许可", "License"), string.IsNullOrEmpty(pack.License) ? L("（未声明）", "(not declared)") : pack.License);
            AddDetailLine(L("主页", "Homepage"), string.IsNullOrEmpty(pack.Homepage) ? L("（未提供）", "(not provided)") : pack.Homepage);
            AddDetailLine(L("影响模拟", "Affects simulation"), PackSafety.AffectsSimulation(pack) ? L("是（联机房间默认禁用）", "yes (disabled in multiplayer rooms)") : L("否", "no"));
            AddDetailLine(L("联机可用", "Multiplayer safe"), PackSafety.IsUsableInMultiplayer(pack) ? L("是", "yes") : L("否", "no"));
            AddDetailLine(L("含脚本", "Scripts"), pack.RequiresScript ? L("是（安装前需二次确认）", "yes (asks before installing)") : L("否", "no"));
            bool applicable = PlatformFilter.IsApplicable(pack, m_gameVersion, m_versionTypeCode, out PlatformRejection rejection);
            AddDetailLine(
                L("适用性", "Applicable"),
                applicable
                    ? L("适用于当前版本与设置", "applicable to this version and settings")
                    : PlatformFilter.Describe(rejection, pack));
            if (pack.IsSavePack)
            {
                // Missing fields are filled as "?" for the level, "csv" for the format, and 全部 for
                // the settings version.
                AddDetailLine(
                    L("存档包", "Save pack"),
                    L("关卡 ", "level ") + (string.IsNullOrEmpty(pack.SaveLevel) ? "?" : pack.SaveLevel)
                    + L("，格式 ", ", format ") + (string.IsNullOrEmpty(pack.SaveFormat) ? "csv" : pack.SaveFormat)
                    + L("，设置版本 ", ", settings ") + (string.IsNullOrEmpty(pack.SaveVersion)
                        ? "全部"
                        : pack.SaveVersion));
            }
            if (pack.HasDeleteCredential)
                AddDetailLine(
                    L("下架保护", "Delete protection"),
                    L("是（发布者设了密码，下架需输入）", "yes (the author set a password; unpublishing requires it)"));
            // The first URL is shown as the download address and each further one as a mirror
            // line. An empty list shows a single "no source" line.
            List<string> sources = pack.AllSourceUrls();
            AddDetailLine(L("下载地址", "Download"), sources.Count == 0 ? L("（没有可用地址）", "(no source)") : sources[0]);
            for (int i = 1; i < sources.Count; i++)
                AddDetailLine(L("备用地址", "Mirror"), sources[i]);
            // Only a null hash gets the warning text; an empty string is shown as is.
            AddDetailLine(L("校验值", "sha256"), pack.Sha256 ?? L("（缺失，安装会被拒绝）", "(missing; install will be refused)"));
            WorkshopInstallState installState = WorkshopInstallations.Evaluate(
                pack, m_installedById, out string installedVersion);
            // Update-available shows both versions, for example "installed 1.0, update to 1.2".
            // Not-installed has its own text, and every other state shows just the installed
            // version.
            AddDetailLine(
                L("本机状态", "Installed"),
                installState == WorkshopInstallState.UpdateAvailable
                    ? L("已装 ", "installed ") + installedVersion + L("，可更新到 ", ", update to ") + pack.Version
                    : installState == WorkshopInstallState.NotInstalled
                        ? L("未安装", "not installed")
                        : L("已装 ", "installed ") + installedVersion);

            if (m_detailTitle != null)
                m_detailTitle.text = string.IsNullOrEmpty(pack.Name) ? (pack.Id ?? L("包详情", "PACKAGE")) : pack.Name;
            if (m_detailActionLabel != null)
            {
                // The button reads REINSTALL only for the Installed state and INSTALL for anything
                // else besides update-available.
                m_detailActionLabel.text = installState == WorkshopInstallState.UpdateAvailable
                    ? L("更新", "UPDATE")
                    : installState == WorkshopInstallState.Installed ? L("重新安装", "REINSTALL") : L("安装", "INSTALL");
            }
            // 「编辑」按钮：只有自己的、已索引的包才显示。
            if (m_detailEditButton != null)
                m_detailEditButton.SetActive(IsMinePack(pack) && !pack.NotIndexed);
            if (m_detailStatusText != null)
            {
                // The color follows the same applicability check used for the Applicable row, so
                // the warning and that row always agree.
                m_detailStatusText.text = applicable
                    ? L("安装 = 下载 → 校验 sha256 → 交给插件管理器导入。", "INSTALL = download, verify sha256, hand it to the addon manager.")
                    : L("当前版本/设置下不可安装（上面「适用性」写了原因）。", "Not installable with the current version/settings (see Applicability above).");
                m_detailStatusText.color = applicable ? DimTextColor : WarnColor;
            }
        }

        /// <summary>给一行「细标签 + 值文本」；文本可换行。返回值文本的组件。</summary>
        private TMP_Text AddDetailLine(string caption, string value)
        {
            // Each line is a horizontal row: a fixed-width caption (PublishLabelWidth) and a value
            // that takes the remaining width and wraps. A null value is shown as empty text.
            GameObject line = NewUI("Line", m_detailContent);
            HorizontalLayoutGroup row = line.AddComponent<HorizontalLayoutGroup>();
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = false;
            row.childForceExpandHeight = false;
            row.spacing = 6f;
            row.padding = new RectOffset(0, 0, 2, 2);
            TMP_Text captionText = NewText("Caption", line.transform, 16f, TextAlignmentOptions.TopLeft);
            captionText.color = DimTextColor;
            captionText.text = caption;
            LayoutElement captionLayout = captionText.gameObject.AddComponent<LayoutElement>();
            captionLayout.preferredWidth = PublishLabelWidth;
            captionLayout.minWidth = PublishLabelWidth;
            captionLayout.flexibleWidth = 0f;
            TMP_Text valueText = NewText("Value", line.transform, 16f, TextAlignmentOptions.TopLeft);
            valueText.color = TextColor;
            valueText.enableWordWrapping = true;
            valueText.text = value ?? string.Empty;
            LayoutElement valueLayout = valueText.gameObject.AddComponent<LayoutElement>();
            valueLayout.flexibleWidth = 1f;
            return valueText;
        }

        private static void ClearChildren(RectTransform parent)
        {
            if (parent == null)
                return;
            // Children are walked from the last index down. A null parent is a no-op.
            for (int i = parent.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
        }

        // 优先级：AvatarUrl 字段 → 同 devId 任一有 AvatarUrl 的另一个包 → null。
        private string ResolveAvatarUrl(WorkshopPackInfo pack)
        {
            // Lookup order: the pack's own AvatarUrl, then the first other pack in m_allPacks with
            // the same DevId (ordinal compare) that has one. For example, pack A with DevId "x"
            // and no avatar borrows B's URL when B also has DevId "x". A pack with no DevId never
            // borrows.
            if (pack == null)
                return null;
            if (!string.IsNullOrEmpty(pack.AvatarUrl))
                return pack.AvatarUrl;
            if (!string.IsNullOrEmpty(pack.DevId))
            {
                for (int i = 0; i < m_allPacks.Count; i++)
                {
                    WorkshopPackInfo other = m_allPacks[i];
                    // The reference check skips the pack itself; a different object with the same
                    // data can still match.
                    if (other != null && other != pack
                        && !string.IsNullOrEmpty(other.AvatarUrl)
                        && string.Equals(other.DevId, pack.DevId, StringComparison.Ordinal))
                    {
                        return other.AvatarUrl;
                    }
                }
            }
            return null;
        }

        // 自己的包：直接读本地档案里的头像文件；读不到或解码失败返回 null。
        private static Texture2D LoadLocalAvatarTexture()
        {
            try
            {
                // Any exception while reading or decoding is swallowed and gives null, and the
                // caller then shows no avatar row.
                string path = WorkshopProfile.AvatarPath;
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                    return null;
                byte[] bytes = System.IO.File.ReadAllBytes(path);
                // A 2×2 texture is only a starting size; LoadImage resizes it to the decoded
                // image. It is destroyed on decode failure so nothing leaks. A new texture is made
                // on every call and is not cached.
                var texture = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(texture, bytes))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                return texture;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // 详情页「编辑」：沿用 OpenEdit 的链路
        private void EditFromDetail()
        {
            // The pack is taken before CloseDetail clears m_detailPack, the same order as
            // InstallFromDetail.
            WorkshopPackInfo pack = m_detailPack;
            if (pack == null)
                return;
            CloseDetail();
            OpenEdit(pack);
        }

        // ---------------- 纹理缓存 ----------------
        // 两级缓存：详情大图 m_textureCache（上限 DetailCacheLimit），
        // 行头像缩略图 m_thumbCache（宽 ThumbCacheWidth，上限 ThumbCacheLimit）；
        // 淘汰的缩略图先放进 m_thumbPendingDestroy，由 FlushThumbGraveyard 统一 Destroy。

        private void LoadTexture(string url, RawImage target)
        {
            // A null target or empty URL does nothing.
            if (target == null || string.IsNullOrEmpty(url))
                return;
            if (m_textureCache.TryGetValue(url, out Texture2D cached) && cached != null)
            {
                // A hit moves the URL to the end of m_detailOrder, marking it most recently used.
                // The hint is emptied because the detail cover is the only caller here.
                TouchDetail(url);
                target.texture = cached;
                if (m_detailCoverHint != null)
                    m_detailCoverHint.text = string.Empty;
                return;
            }
            // When a fetch for the URL is already running, this target is not remembered. On
            // completion FetchTexture only fills m_detailCover, and only if the open pack's
            // CoverUrl matches.
            if (m_textureLoading.Contains(url))
                return;   // 该 URL 已在下载
            m_textureLoading.Add(url);
            StartCoroutine(FetchTexture(url));
        }

        private IEnumerator FetchTexture(string url)
        {
            using (UnityWebRequest request = UnityWebRequestTexture.GetTexture(url))
            {
                // The timeout is in seconds.
                request.timeout = 20;
                yield return request.SendWebRequest();
                // The URL leaves the loading set as soon as the request ends, success or not, so a
                // later request can retry it.
                m_textureLoading.Remove(url);
                if (request.result != UnityWebRequest.Result.Success)
                {
                    // On failure there is no thumbnail, so the waiters are just dropped and keep
                    // their placeholder look.
                    ReleaseWaiters(url);
                    Log("封面/头像下载失败：" + url + "（" + request.error + "）");
                    if (m_detailCoverHint != null && m_detailPack != null
                        && string.Equals(m_detailPack.CoverUrl, url, StringComparison.Ordinal))
                        m_detailCoverHint.text = L("封面加载失败（不影响安装）", "cover failed to load (install is unaffected)");
                    yield break;
                }
                DownloadHandlerTexture handler = request.downloadHandler as DownloadHandlerTexture;
                Texture2D texture = handler == null ? null : handler.texture;
                if (texture == null)
                    yield break;
                // The new URL is appended as most recently used, so eviction, which removes from
                // the front, takes older entries first.
                m_textureCache[url] = texture;
                m_detailOrder.Add(url);
                // 先生成缩略图，再把大图转为不可读，释放 CPU 副本
                MakeThumb(url, texture);
                // The CPU-side copy is released; after this the full texture can still be drawn
                // but no longer read back by the CPU.
                texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                EvictDetails();
                // Waiters are released after MakeThumb so they find the thumbnail in the cache.
                ReleaseWaiters(url);

                // 当前详情页恰好是这个包的封面图的话顺便填上
                if (m_detailCover != null && m_detailPack != null
                    && string.Equals(m_detailPack.CoverUrl, url, StringComparison.Ordinal))
                {
                    m_detailCover.texture = texture;
                    if (m_detailCoverHint != null)
                        m_detailCoverHint.text = string.Empty;
                }
            }
        }

        /// <summary>行头像：先看缩略图缓存；没有就从大图缓存下采样；
        /// 都没有则登记等待，等大图下载完再套上。</summary>
        private void LoadRowTexture(string url, RawImage target)
        {
            if (target == null || string.IsNullOrEmpty(url))
                return;
            // Each RawImage records the URL it most recently asked for. If a row asks for A and
            // then B, and A finishes later, ApplyThumb sees that B is wanted and leaves the row
            // alone.
            m_thumbWanted[target] = url;
            if (m_thumbCache.TryGetValue(url, out Texture2D thumb) && thumb != null)
            {
                TouchThumb(url);
                ApplyThumb(target, thumb, url);
                return;
            }
            // When the full image is cached but no thumbnail exists, one is made on the spot
            // without any download.
            if (m_textureCache.TryGetValue(url, out Texture2D original) && original != null)
            {
                MakeThumb(url, original);
                if (m_thumbCache.TryGetValue(url, out thumb) && thumb != null)
                {
                    ApplyThumb(target, thumb, url);
                    return;
                }
            }
            // The waiter list is created on the first request for a URL. The same target can be
            // added twice, which is harmless because applying a thumbnail again changes nothing.
            if (!m_thumbWaiters.TryGetValue(url, out List<RawImage> waiters))
            {
                waiters = new List<RawImage>(4);
                m_thumbWaiters[url] = waiters;
            }
            waiters.Add(target);
            // A download starts only when none is running, so many rows with the same avatar share
            // one fetch.
            if (!m_textureLoading.Contains(url))
            {
                m_textureLoading.Add(url);
                StartCoroutine(FetchTexture(url));
            }
        }

        // 只有该目标还在等这个 URL 时才套上缩略图
        private void ApplyThumb(RawImage target, Texture2D thumb, string url)
        {
            // Rejects null targets as well as RawImages destroyed since they registered.
            if (target == null || target.Equals(null))
                return;
            if (!m_thumbWanted.TryGetValue(target, out string wantedUrl) || !string.Equals(wantedUrl, url, StringComparison.Ordinal))
                return;
            target.texture = thumb;
            // Full white clears the 0.08 alpha placeholder set for remote avatars.
            target.color = Color.white;
        }

        private void ReleaseWaiters(string url)
        {
            if (!m_thumbWaiters.TryGetValue(url, out List<RawImage> waiters))
                return;
            // The entry is removed before applying, so each registration is served at most once.
            // m_thumbWanted is left as it is.
            m_thumbWaiters.Remove(url);
            bool hasThumb = m_thumbCache.TryGetValue(url, out Texture2D thumb) && thumb != null;
            for (int i = 0; i < waiters.Count; i++)
            {
                if (hasThumb)
                    ApplyThumb(waiters[i], thumb, url);
            }
        }

        // 用 Graphics.Blit 把源纹理等比缩到 ThumbCacheWidth 宽，再回读成 Texture2D 放进缩略图缓存。
        private void MakeThumb(string url, Texture2D source)
        {
            // A URL that already has a thumbnail is not regenerated.
            if (source == null || m_thumbCache.ContainsKey(url))
                return;
            INPerf.PhaseBegin("工坊-缩略图生成");
            try
            {
                int w = ThumbCacheWidth;
                // The height keeps the aspect ratio, and Max guards against a zero width and a
                // zero height. With a width of 128, a 1280×720 source gives h = round(720 × 128 /
                // 1280) = 72.
                int h = Mathf.Max(1, Mathf.RoundToInt(source.height * (float)w / Mathf.Max(1, source.width)));
                RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                RenderTexture prevRT = RenderTexture.active;
                Texture2D texture = null;
                try
                {
                    Graphics.Blit(source, rt);
                    // ReadPixels copies from the active RenderTexture, so rt must be active before
                    // the read. The previous target is restored in the finally block.
                    RenderTexture.active = rt;
                    texture = new Texture2D(w, h, TextureFormat.RGBA32, false);
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;
                    texture.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                    texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                }
                catch (Exception)
                {
                    // A failed copy destroys the partly built texture and adds nothing to the
                    // cache.
                    if (texture != null)
                        UnityEngine.Object.Destroy(texture);
                    texture = null;
                }
                finally
                {
                    RenderTexture.active = prevRT;
                    RenderTexture.ReleaseTemporary(rt);
                }
                if (texture == null)
                    return;
                m_thumbCache[url] = texture;
                m_thumbOrder.Add(url);
                EvictThumbs();
            }
            finally
            {
                // The outer finally closes the perf phase even on the early return when no
                // thumbnail was made.
                INPerf.PhaseEnd("工坊-缩略图生成");
            }
        }

        private void TouchThumb(string url)
        {
            // The list is ordered oldest first. The URL moves to the end unless it is already
            // last. Lookup is a linear IndexOf.
            int i = m_thumbOrder.IndexOf(url);
            if (i >= 0 && i != m_thumbOrder.Count - 1)
            {
                m_thumbOrder.RemoveAt(i);
                m_thumbOrder.Add(url);
            }
        }

        private void EvictThumbs()
        {
            // Entries are removed from the front, the least recently used, until the count fits
            // ThumbCacheLimit. An order entry with no cache entry is just skipped.
            while (m_thumbOrder.Count > ThumbCacheLimit)
            {
                string oldest = m_thumbOrder[0];
                m_thumbOrder.RemoveAt(0);
                if (!m_thumbCache.TryGetValue(oldest, out Texture2D thumb))
                    continue;
                m_thumbCache.Remove(oldest);
                // A row may still show an evicted thumbnail, so it is staged rather than destroyed
                // here. It stays visible until FlushThumbGraveyard runs.
                if (thumb != null)
                    m_thumbPendingDestroy.Add(thumb);
            }
        }

        // 统一 Destroy 已淘汰的缩略图
        private void FlushThumbGraveyard()
        {
            for (int i = 0; i < m_thumbPendingDestroy.Count; i++)
            {
                // Entries already destroyed elsewhere compare equal to null and are skipped.
                if (m_thumbPendingDestroy[i] != null)
                    UnityEngine.Object.Destroy(m_thumbPendingDestroy[i]);
            }
            m_thumbPendingDestroy.Clear();
        }

        private void ClearThumbCache()
        {
            foreach (KeyValuePair<string, Texture2D> pair in m_thumbCache)
            {
                if (pair.Value != null)
                    UnityEngine.Object.Destroy(pair.Value);
            }
            m_thumbCache.Clear();
            m_thumbOrder.Clear();
            // Clearing waiters means rows still waiting never get a thumbnail from downloads that
            // are running. The graveyard is flushed so staged thumbnails are destroyed too.
            m_thumbWaiters.Clear();
            FlushThumbGraveyard();
        }

        private void TouchDetail(string url)
        {
            // Same most-recently-used update as TouchThumb, on the full-image order.
            int i = m_detailOrder.IndexOf(url);
            if (i >= 0 && i != m_detailOrder.Count - 1)
            {
                m_detailOrder.RemoveAt(i);
                m_detailOrder.Add(url);
            }
        }

        private void EvictDetails()
        {
            // Unlike thumbnails, evicted full images are destroyed right away instead of being
            // staged.
            while (m_detailOrder.Count > DetailCacheLimit)
            {
                string oldest = m_detailOrder[0];
                m_detailOrder.RemoveAt(0);
                if (m_textureCache.TryGetValue(oldest, out Texture2D old))
                {
                    m_textureCache.Remove(oldest);
                    if (old != null)
                        UnityEngine.Object.Destroy(old);
                }
            }
        }

        private void ClearDetailCache()
        {
            foreach (KeyValuePair<string, Texture2D> pair in m_textureCache)
            {
                if (pair.Value != null)
                    UnityEngine.Object.Destroy(pair.Value);
            }
            m_textureCache.Clear();
            m_detailOrder.Clear();
            // Emptying the loading set means a later request for a URL still in flight starts a
            // second fetch. A coroutine that is still running can add its texture back to the
            // emptied cache.
            m_textureLoading.Clear();
        }
    }
}
