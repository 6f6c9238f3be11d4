using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using CellMenu;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using Player;
using UnityEngine;

namespace WorldEventAnimControl;

/// <summary>
/// Two parts with separate configs: s_cfg is read once per level build for counting downs, and
/// s_menuCfg is re-read whenever the file changes, for the menu mark.
/// </summary>
internal static class NadirClear
{
    // Counts how many times players go down during a run on a listed
    // level (every level when the list is empty), and refuses the NADIR
    // clear once the count reaches FailAt.

    private class Config
    {
        public bool Enabled { get; set; } = true;
        public int FailAt { get; set; } = 4;
        public string FailIntel { get; set; } = "";
        public List<uint> Levels { get; set; } = new();
        // the picture that replaces the NADIR mark: a PNG file name in the Icons folder
        // beside NadirClear.json, scaled by MarkScale
        public string Mark { get; set; } = "";
        public float MarkScale { get; set; } = 1f;
        // vertical pivot of the picture (0 = bottom edge, 0.5 = middle, 1 = top edge)
        public float MarkPivotY { get; set; } = 0.5f;
        // the game draws a plain dark square plate behind every icon;
        // turning this on hides it so the custom mark stands alone
        public bool HideBackground { get; set; } = true;
        // the strip in the check summary is a different size than the tiered list, and the slot has to follow it;
        // -1 = use MarkScale as is, any other value is the multiplier in the summary only
        public float MarkScaleSummary { get; set; } = -1f;
    }

    /// <summary>
    /// Native pointers of sector icons already looked at, including those left alone. Each icon is
    /// inspected and logged once.
    /// </summary>
    private static readonly HashSet<nint> s_marked = new();

    // every put-on mark with the size it must have on the current sprite,
    // and whether it is in the check summary: when the reloaded config changes a scale
    // and the summary is open, the sizes are put right again right away
    private class Marked
    {
        public SpriteRenderer Icon;
        public Vector3 Base;
        public bool Summary;
    }
    private static readonly List<Marked> s_markedIcons = new();
    private static Sprite s_mark;
    /// <summary>
    /// The picture is read at most once per process, whether or not that works. A reloaded config
    /// changes only the scales, not Mark or MarkPivotY.
    /// </summary>
    private static bool s_markTried;
    private static Config s_menuCfg;
    private static float s_nextMenu;
    private static DateTime s_menuCfgTime;
    /// <summary>
    /// Caps the menu warnings at three so a repeating failure does not flood the log every second.
    /// </summary>
    private static int s_menuLogged;

    // how big the mark needs for this page: the check summary prints a different
    // strip height than the tiered list and the slot has to match it
    private static float ScaleFor(bool summary) =>
        summary && s_menuCfg.MarkScaleSummary > 0f ? s_menuCfg.MarkScaleSummary : s_menuCfg.MarkScale;

    /// <summary>Loads the PNG in the Icons folder as a sprite with its size kept as pixel density (100 per unit).</summary>
    private static Sprite LoadMark(Config cfg)
    {
        if (s_markTried) return s_mark;
        s_markTried = true;
        try
        {
            var path = Path.Combine(Path.GetDirectoryName(ConfigPath) ?? "", "Icons", cfg.Mark);
            if (!File.Exists(path)) { EntryPoint.L.LogWarning($"NADIRCLEAR mark not found: {path}"); return null; }
            // The 2x2 size is only a start; LoadImage resizes the texture to the PNG.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, new Il2CppStructArray<byte>(File.ReadAllBytes(path)))) return null;
            // HideAndDontSave keeps the texture and sprite from being unloaded when scenes change,
            // so marks already placed keep their picture.
            tex.hideFlags = HideFlags.HideAndDontSave;
            // At 100 pixels per unit, a PNG 256 pixels high is 2.56 units tall. The pivot is
            // clamped to 0..1.
            s_mark = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, Mathf.Clamp01(cfg.MarkPivotY)), 100f);
            s_mark.hideFlags = HideFlags.HideAndDontSave;
            EntryPoint.L.LogInfo($"NADIRCLEAR mark loaded {tex.width}x{tex.height}");
        }
        catch (Exception e) { EntryPoint.L.LogWarning($"NADIRCLEAR mark: {e.Message}"); }
        return s_mark;
    }

    /// <summary>Once a second, replaces the NADIR sector icon on the rundown page, the expedition window and
    /// the success pages with the configured mark, scaled in proportion to the replaced sprite. Icons with
    /// another layout are left alone. The config is reloaded when its file changes.</summary>
    public static void MenuTick()
    {
        // Unscaled time keeps the once-a-second check running while the game's time scale is 0.
        if (Time.unscaledTime < s_nextMenu) return;
        s_nextMenu = Time.unscaledTime + 1f;
        try
        {
            var path = ConfigPath;
            // A missing file gives MinValue, which turns marks off. A file that appears later has
            // another write time and is loaded on the next tick.
            var lastWrite = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (s_menuCfg == null || lastWrite != s_menuCfgTime)
            {
                var hadConfig = s_menuCfg != null;
                s_menuCfgTime = lastWrite;
                s_menuCfg = lastWrite == DateTime.MinValue
                    ? new Config { Enabled = false }
                    : JsonSerializer.Deserialize<Config>(File.ReadAllText(path), s_json) ?? new Config { Enabled = false };

                // put the current scales on the marks already in place (the sprite is the same,
                // only its size changes)
                if (hadConfig)
                {
                    int resized = 0;
                    foreach (var m in s_markedIcons)
                        try
                        {
                            if (m.Icon != null)
                            {
                                // With a Base of 0.25 and a new MarkScale of 2, the mark becomes
                                // 0.5.
                                m.Icon.transform.localScale = m.Base * ScaleFor(m.Summary);
                                resized++;
                            }
                        }
                        catch { }
                    EntryPoint.L.LogInfo($"NADIRCLEAR config reloaded: MarkScale {s_menuCfg.MarkScale}, MarkScaleSummary {s_menuCfg.MarkScaleSummary} -> {resized} marks resized");
                }
            }
            if (!s_menuCfg.Enabled || string.IsNullOrEmpty(s_menuCfg.Mark)) return;
            var mm = MainMenuGuiLayer.Current;
            if (mm == null) return;
            var mark = LoadMark(s_menuCfg);
            if (mark == null) return;

            // the rundown page: the sector summary strip and the expedition window
            var pg = mm.PageRundownNew;
            if (pg != null && pg.gameObject.activeInHierarchy)
            {
                if (pg.m_tierMarkerSectorSummary != null) Mark(pg.m_tierMarkerSectorSummary.transform, mark, true);
                if (pg.m_expeditionWindow != null) Mark(pg.m_expeditionWindow.transform, mark, false);
            }
            // the success page
            var ok = mm.PageExpeditionSuccess;
            if (ok != null && ok.gameObject.activeInHierarchy) Mark(ok.transform, mark, false);
            // and the custom success page
            try
            {
                var cok = mm.PageCustomExpeditionSuccess;
                if (cok != null && cok.gameObject.activeInHierarchy) Mark(cok.transform, mark, false);
            }
            catch { }
        }
        catch (Exception e) { if (s_menuLogged++ < 3) EntryPoint.L.LogWarning($"NADIRCLEAR menu: {e.Message}"); }
    }

    private static void Mark(Transform root, Sprite mark, bool summary)
    {
        foreach (var icon in root.GetComponentsInChildren<Transform>(true))
        {
            if (icon == null || !icon.name.StartsWith("CM_ExpeditionSectorIcon")) continue;
            // Recorded before the layout checks, so icons rejected below are skipped from then on
            // too.
            if (!s_marked.Add(icon.Pointer)) continue;
            // the NADIR mark is the fifth child of the fourth child of the icon's first child
            if (icon.childCount < 1) continue;
            var state = icon.GetChild(0);
            if (state.childCount < 4 || state.GetChild(3).childCount < 5) // other layouts are left alone
            {
                EntryPoint.L.LogInfo($"NADIRCLEAR icon '{icon.name}' has another layout ({state.childCount} children) - left alone");
                continue;
            }
            var sr = state.GetChild(3).GetChild(4).GetComponent<SpriteRenderer>();
            if (sr == null) continue;
            var oldSize = sr.sprite != null ? sr.sprite.bounds.size.y : 0f;
            var markSize = mark.bounds.size.y;
            sr.sprite = mark;
            // This makes the mark as tall as the sprite it replaces. For an old sprite 0.64 high
            // and a mark 2.56 high, Base is localScale × 0.25; the config scale is then applied on
            // top.
            var baseScale = oldSize > 0f && markSize > 0f
                ? sr.transform.localScale * (oldSize / markSize)
                : sr.transform.localScale; // same size as before: no height data, the config value is multiplied on top as is
            // Kept so a reloaded config can rescale this mark without searching again.
            s_markedIcons.Add(new Marked { Icon = sr, Base = baseScale, Summary = summary });
            sr.transform.localScale = baseScale * ScaleFor(summary);
            sr.color = new Color(1f, 1f, 1f, sr.color.a); // white tint, the alpha is kept
            // the plain square plate under the icon (fifth child of the state's third child) is hidden
            // when HideBackground is set
            if (s_menuCfg.HideBackground && state.GetChild(2).childCount >= 5)
            {
                var bg = state.GetChild(2).GetChild(4).GetComponent<SpriteRenderer>();
                if (bg != null) bg.enabled = false;
            }
            EntryPoint.L.LogInfo($"NADIRCLEAR mark put on '{icon.name}' under {root.name} (old sprite height {oldSize:F2}, mark {markSize:F2}, scale x{ScaleFor(summary)}{(summary ? " summary list" : "")})");
        }
    }
    /// <summary>
    /// Stays off until OnBuildDone reads the file.
    /// </summary>
    private static Config s_cfg = new() { Enabled = false };
    /// <summary>
    /// Config files may hold comments and trailing commas, and property names ignore case.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new() { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };

    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(NadirClear).Assembly.Location) ?? "", "WorldEventAnimControl", "NadirClear.json");

    /// <summary>
    /// Last seen downed state per player slot. A player who lies downed for many frames counts as
    /// one down.
    /// </summary>
    private static readonly Dictionary<int, bool> s_wasDown = new();
    private static bool s_active;
    private static bool s_patched;
    private static bool s_failShown;
    private static int s_downs;

    public static int Downs => s_downs;

    public static void OnBuildDone()
    {
        // All counters start over for each level build, even when the config turns out to be off.
        s_downs = 0;
        s_wasDown.Clear();
        s_failShown = false;
        s_active = false;

        try
        {
            s_cfg = File.Exists(ConfigPath)
                ? JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json) ?? new Config { Enabled = false }
                : new Config { Enabled = false };

            var lev = RundownManager.ActiveExpedition;
            // An empty Levels list means every level counts.
            s_active = s_cfg.Enabled && lev != null &&
                       (s_cfg.Levels.Count == 0 || s_cfg.Levels.Contains(lev.LevelLayoutData));
            EnsurePatched();
            EntryPoint.L.LogInfo($"NADIRCLEAR level {lev?.LevelLayoutData ?? 0}: active {s_active}, fail at {s_cfg.FailAt} downs, patched {s_patched}");
        }
        catch (Exception e) { EntryPoint.L.LogWarning($"NADIRCLEAR config: {e.Message}"); }
    }

    private static void EnsurePatched()
    {
        if (s_patched) return;
        var type = AccessTools.TypeByName("LocalProgression.LocalProgressionManager");
        var method = type != null
            ? AccessTools.Method(type, "AllSectorCompletedWithoutBoosterAndCheckpoint")
            : null;
        // LocalProgression is found by name and is optional. Without it, s_patched is still set,
        // so the lookup is not retried on every build.
        if (method == null)
        {
            EntryPoint.L.LogWarning("NADIRCLEAR LocalProgression not found - downs are counted but nothing is blocked");
            s_patched = true;
            return;
        }
        EntryPoint.H.Patch(method, postfix: new HarmonyMethod(typeof(NadirClear), nameof(Postfix)));
        s_patched = true;
    }

    private static void Postfix(ref bool __result)
    {
        // Can only turn a recorded clear into none; it never grants one.
        if (!s_active || !__result) return;
        // With FailAt 4, the fourth down withholds the record. A FailAt of 0 or below withholds it
        // on every clear.
        if (s_downs >= s_cfg.FailAt)
        {
            __result = false;
            EntryPoint.L.LogInfo($"NADIRCLEAR clear without booster/checkpoint, but {s_downs} downs (>= {s_cfg.FailAt}) -> NADIR not recorded");
        }
        else
            EntryPoint.L.LogInfo($"NADIRCLEAR NADIR clear: {s_downs} downs (< {s_cfg.FailAt})");
    }

    /// <summary>Called every frame. A player entering the downed state = one down.</summary>
    public static void Tick()
    {
        // Downs are counted only inside a level and only when this level is active.
        if (!s_active || GameStateManager.CurrentStateName != eGameStateName.InLevel) return;
        var players = PlayerManager.PlayerAgentsInLevel;
        if (players == null) return;
        for (int i = 0; i < players.Count; i++)
        {
            var pa = players[i];
            if (pa == null || pa.Locomotion == null) continue;
            var idx = pa.PlayerSlotIndex;
            bool down = pa.Locomotion.m_currentStateEnum == PlayerLocomotion.PLOC_State.Downed;
            // A slot not seen before counts as not downed, so being downed on its first frame
            // counts.
            s_wasDown.TryGetValue(idx, out var was);
            if (down && !was)
            {
                s_downs++;
                EntryPoint.L.LogInfo($"NADIRCLEAR down #{s_downs}: {pa.PlayerName} (slot {idx})");
                // The fail intel is shown once per run, at the down that reaches FailAt.
                if (s_downs >= s_cfg.FailAt && !s_failShown)
                {
                    s_failShown = true;
                    if (!string.IsNullOrEmpty(s_cfg.FailIntel))
                        WardenObjectiveManager.DisplayWardenIntel(LG_LayerType.MainLayer, FailText());
                }
            }
            s_wasDown[idx] = down;
        }
    }

    private static Localization.LocalizedText FailText()
    {
        var t = Loc.NewText();
        // "{n}" becomes the down count, so "{n} downs" reads "4 downs".
        t.UntranslatedText = Loc.T(s_cfg.FailIntel).Replace("{n}", s_downs.ToString());
        return t;
    }
}

/// <summary>A tiny MonoBehaviour that counts the downs of the whole team and updates the menu marks every frame.</summary>
internal class NadirClearTicker : MonoBehaviour
{
    public NadirClearTicker(System.IntPtr ptr) : base(ptr) { }
    private void Update() { long t1 = Prof.Now(); NadirClear.Tick(); NadirClear.MenuTick(); Prof.Add("NadirClear", t1); }
}
