/*
 * Registers a hidden custom game part cloned from the BaseType part, tinted and carrying an
 * OmniBlockPartSwitch, and keeps that registration alive across game-data changes.
 * EnsureRegistered finds or creates the clone in the GameData custom-part entry for BaseType. It
 * caches the template, its 1-based list index and the entry in static fields. Tick revalidates
 * that cache every 64th call and rebuilds it if the entry is gone. SpawnAt places the template on
 * a build-grid cell, TryFindFreeCell looks for an empty cell to the right of the current
 * contraption, and BindToBlock records a placed part as an OmniBlock's anchor and saves it through
 * OmniBlockStore.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innovation.OmniBlock
{
    public static class OmniBlockPartRegistry
    {
        /// <summary>
        /// Serves both as the part that gets cloned and as the custom-part category the clone is
        /// registered under.
        /// </summary>
        public const BasePart.PartType BaseType = BasePart.PartType.WoodenFrame;
        /// <summary>
        /// Existing clones are recognised by this name prefix, so a rebuilt cache reuses the
        /// registered entry instead of appending a duplicate.
        /// </summary>
        private const string PrefabName = "Part_OmniCommandBlock";
        private static readonly Color TintColor = new Color(0.26f, 0.9f, 0.72f, 1f);
        private static BasePart s_template;
        /// <summary>
        /// 1-based position of s_template in s_info.PartList; 0 means nothing is registered. The
        /// same value is written to the clone's customPartIndex.
        /// </summary>
        private static int s_customIndex;
        private static CustomPartInfo s_info;
        /// <summary>
        /// Counts Tick calls so the registration check runs only periodically.
        /// </summary>
        private static int s_tick;
        /// <summary>
        /// Reading Ready is not passive: it attempts registration when nothing is cached.
        /// </summary>
        public static bool Ready { get { return EnsureRegistered(); } }
        public static void Tick()
        {
            // The Equals(null) test catches a destroyed Unity object whose C# reference is still
            // non-null; registration is retried at once and the tick is not counted.
            if (s_template == null || s_template.Equals(null)) { EnsureRegistered(); return; }
            s_tick++;
            // Masking with 63 lets the check run only when s_tick is a multiple of 64, e.g. on
            // ticks 64 and 128.
            if ((s_tick & 63) != 0) return;
            if (IsStillRegistered()) return;
            // All three fields must be cleared, or EnsureRegistered would take its early return
            // and keep the stale template.
            s_template = null; s_info = null; s_customIndex = 0;
            EnsureRegistered();
        }
        private static bool IsStillRegistered()
        {
            try
            {
                GameData data = WPFMonoBehaviour.gameData;
                if (data == null) return false;
                if (s_info == null || s_customIndex <= 0) return false;
                // Example: s_customIndex 3 needs at least three entries, and entry 2 must still be
                // the cached template.
                if (s_customIndex - 1 >= s_info.PartList.Count) return false;
                if (s_info.PartList[s_customIndex - 1] != s_template) return false;
                // The entry must also still be in the current game data's custom-part list; a
                // replaced list would otherwise leave a stale cache.
                if (data.m_customParts == null || !data.m_customParts.Contains(s_info)) return false;
                return true;
            }
            catch (Exception) { return false; }
        }
        public static int CustomIndex { get { EnsureRegistered(); return s_customIndex; } }
        public static BasePart Template { get { EnsureRegistered(); return s_template; } }
        public static bool EnsureRegistered()
        {
            // Fast path: a live cached template means registration already succeeded.
            if (s_template != null && !s_template.Equals(null)
                && s_template.gameObject != null) return true;
            try
            {
                GameData data = WPFMonoBehaviour.gameData;
                if (data == null) return false;
                BasePart source = FindSourcePart(data);
                if (source == null) return false;
                CustomPartInfo info = data.GetCustomPart(BaseType);
                // When BaseType has no custom-part entry yet, one is created with an empty list
                // and added to game data.
                if (info == null) { info = new CustomPartInfo(BaseType, new List<BasePart>()); data.m_customParts.Add(info); }
                for (int i = 0; i < info.PartList.Count; i++)
                {
                    BasePart existing = info.PartList[i];
                    // Destroyed or objectless entries are skipped rather than removed.
                    if (existing == null || existing.Equals(null) || existing.gameObject == null) continue;
                    if (existing.gameObject.name.StartsWith(PrefabName, StringComparison.Ordinal))
                    {
                        // i + 1 keeps the same 1-based convention that new clones get.
                        s_template = existing; s_customIndex = i + 1; s_info = info; return true;
                    }
                }
                BasePart copy = UnityEngine.Object.Instantiate(source);
                copy.gameObject.name = PrefabName;
                copy.m_partType = BaseType;
                copy.m_partTier = BasePart.PartTier.Common;
                copy.craftable = false;
                copy.lootCrateReward = false;
                copy.m_constructionIconSprite = null;
                // Kept across scene loads and left inactive, so the template exists only as a
                // pattern; SpawnAt places instances from it.
                UnityEngine.Object.DontDestroyOnLoad(copy.gameObject);
                copy.gameObject.SetActive(false);
                ApplyLook(copy);
                if (copy.gameObject.GetComponent<OmniBlockPartSwitch>() == null)
                    copy.gameObject.AddComponent<OmniBlockPartSwitch>();
                info.PartList.Add(copy);
                // The index is the list count after the add, so the first clone in an empty list
                // gets 1.
                s_customIndex = info.PartList.Count;
                copy.customPartIndex = s_customIndex;
                s_template = copy; s_info = info;
                return true;
            }
            catch (Exception e)
            {
                // Only the template is reset, so the next call retries from scratch and does not
                // take the fast path.
                s_template = null;
                UnityEngine.Debug.LogWarning("[OmniBlock] 注册命令方块部件失败: " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Tries GetPart first, then scans m_parts for the first GameObject whose BasePart has
        /// BaseType. Exceptions in either step are swallowed, and null means neither step found
        /// one.
        /// </summary>
        private static BasePart FindSourcePart(GameData data)
        {
            try
            {
                GameObject go = data.GetPart(BaseType);
                if (go != null) { BasePart bp = go.GetComponent<BasePart>(); if (bp != null) return bp; }
            }
            catch (Exception) { }
            try
            {
                if (data.m_parts != null)
                    for (int i = 0; i < data.m_parts.Count; i++)
                    {
                        GameObject go = data.m_parts[i];
                        if (go == null) continue;
                        BasePart bp = go.GetComponent<BasePart>();
                        if (bp == null) continue;
                        if (bp.m_partType == BaseType) return bp;
                    }
            }
            catch (Exception) { }
            return null;
        }
        private static void ApplyLook(BasePart part)
        {
            try
            {
                // The true argument includes inactive children, which matters because the copy has
                // already been deactivated.
                Renderer[] rs = part.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                {
                    Renderer r = rs[i];
                    if (r == null || r.Equals(null)) continue;
                    // Renderer.material gives the renderer its own material instance, so tinting
                    // does not touch the source part's shared material.
                    Material m = r.material;
                    if (m == null) continue;
                    // _Color is preferred and _TintColor is the fallback; materials with neither
                    // property keep their look.
                    if (m.HasProperty("_Color")) m.color = TintColor;
                    else if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", TintColor);
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[OmniBlock] 命令方块染色失败（不影响功能）: " + e.Message); }
        }
        /// <summary>
        /// Checks run in order: gate sealed, registration, level manager, construction UI,
        /// placeable cell, free cell. Each failure sets a message and returns null. On success
        /// message stays null.
        /// </summary>
        public static BasePart SpawnAt(int x, int y, out string message)
        {
            message = null;
            if (OmniBlockGate.Sealed) { message = OmniBlockGate.SealedMessage; return null; }
            if (!EnsureRegistered()) { message = "命令方块载体未就绪：本关没有「木框」零件，无法生成"; return null; }
            try
            {
                LevelManager lm = WPFMonoBehaviour.levelManager;
                if (lm == null) { message = "当前不在关卡里"; return null; }
                ConstructionUI ui = lm.ConstructionUI;
                if (ui == null) { message = "当前不在建造模式（运行中不能生成，请先退出运行）"; return null; }
                if (!lm.CanPlacePartAtGridCell(x, y)) { message = "格子 (" + x + "," + y + ") 不在建造区内"; return null; }
                BasePart occupant = null;
                // A failed occupancy lookup is treated as an empty cell.
                try { occupant = INContraption.SelectPart(x, y, SortedPartType.ALL, -1); } catch (Exception) { }
                if (occupant != null && !occupant.Equals(null)) { message = "格子 (" + x + "," + y + ") 已被占用，换个位置"; return null; }
                BasePart placed = ui.SetPartAt(x, y, s_template, true);
                if (placed == null) { message = "放置失败（可能正在「全部图层」视图，或该格不可放）"; return null; }
                try
                {
                    // Bumps the usage count for the BaseType entry; errors are ignored because the
                    // part is already placed.
                    ConstructionUI.PartDesc desc = ui.FindPartDesc(BaseType);
                    if (desc != null) desc.useCount++;
                }
                catch (Exception) { }
                return placed;
            }
            catch (Exception e) { message = "生成失败: " + e.Message; return null; }
        }
        /// <summary>
        /// Builds a bounding box of existing parts, then scans up to 40 columns to the right of it.
        /// Example: parts spanning x 0..2 and y 0..1 give columns 3..42 and rows 0..2.
        /// </summary>
        public static bool TryFindFreeCell(out int x, out int y)
        {
            x = 0; y = 0;
            // maxX starts at -1, so an empty contraption starts the search at column 0. minY and
            // maxY start at 0, so row 0 is always inside the range.
            int minX = 0, maxX = -1, minY = 0, maxY = 0;
            try
            {
                IReadOnlyList<BasePart> all = INContraption.GetAllParts();
                if (all != null) for (int i = 0; i < all.Count; i++)
                {
                    BasePart p = all[i];
                    if (p == null || p.Equals(null)) continue;
                    minX = Math.Min(minX, p.CoordX); maxX = Math.Max(maxX, p.CoordX);
                    minY = Math.Min(minY, p.CoordY); maxY = Math.Max(maxY, p.CoordY);
                }
            }
            catch (Exception) { }
            LevelManager lm = WPFMonoBehaviour.levelManager;
            if (lm == null) return false;
            for (int i = 0; i < 40; i++)
            {
                int cx = maxX + 1 + i;
                // The row range reaches one row above the highest part.
                for (int cy = minY; cy <= maxY + 1; cy++)
                {
                    try
                    {
                        if (!lm.CanPlacePartAtGridCell(cx, cy)) continue;
                        BasePart occ = INContraption.SelectPart(cx, cy, SortedPartType.ALL, -1);
                        if (occ != null && !occ.Equals(null)) continue;
                        x = cx; y = cy; return true;
                    }
                    catch (Exception) { continue; }
                }
            }
            return false;
        }
        /// <summary>
        /// Anchors the block at the part's grid position and layer, then writes the block into the
        /// part. A failed contraption save is only logged and still returns true, because the data
        /// is already on the part.
        /// </summary>
        public static bool BindToBlock(BasePart part, OmniBlock block)
        {
            if (part == null || part.Equals(null) || block == null) return false;
            block.HasAnchor = true;
            block.AnchorX = part.CoordX; block.AnchorY = part.CoordY;
            block.AnchorLayer = part.LayerIndex; block.AnchorPart = part;
            if (!OmniBlockStore.WriteToPart(block, part)) return false;
            try { INContraption.SaveContraption(); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[OmniBlock] 保存载具失败: " + e.Message); }
            return true;
        }
    }
}
