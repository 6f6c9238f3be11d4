/*
 * Takes over the rundown map on the main-menu rundown page, driven by Tick once per call. Tick
 * reloads a JSON settings file (with per-rundown overrides laid over it), waits for the page, then
 * Setup captures the GUIX layers and the arrow as Managed transforms, which Apply rewrites each
 * frame with tilt, scale, offset and per-layer spin about a shared pivot. Managed.SyncInverse
 * folds moves made by the game back into each base pose, so game animation and these transforms
 * combine. Alongside this, Apply pins expedition icons, hides configured renderers, retints
 * near-white sprites and GUIX layer colours and drives TMP text effects, Selections rearranges the
 * selection rings, and HadalTick builds and animates a recoloured copy of the map. Restore
 * (ResetAll, then Forget) gives the game its values back and drops all static state, so Setup runs
 * again later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CellMenu;
using TMPro;
using UnityEngine;

namespace WorldEventAnimControl;

/// <summary>
/// The rundown map on the main-menu rundown page. Every GUIX layer under MovingContent/Rundown (and the
/// vertical arrow) is taken over: leaned and tipped about the camera axes, scaled about a pivot halfway down
/// the layer stack, offset and spun about each layer's Rundown_Center_Hole. Transforms the game moves are
/// taken as new bases. On top of that the expedition icons are pinned upright, configured paths are hidden,
/// whites are retinted, icon texts get gradient/glint/glitch effects, the rundown selection rings are
/// rearranged, and a recoloured copy of the map can be shown beside it.
/// Settings: WorldEventAnimControl/RundownHolo.json beside the plugin, reloaded when the file changes, with
/// per-rundown overrides under "Rundowns".
/// </summary>
internal static class RundownHolo
{
    /// <summary>
    /// Unscaled time of the next settings-file timestamp check; ReloadIfChanged moves it one second
    /// ahead each time it looks at the file.
    /// </summary>
    private static float s_nextCheck;
    /// <summary>
    /// Earliest unscaled time of the next "game moved managed transforms" log line, kept ten
    /// seconds apart.
    /// </summary>
    private static float s_nextReport;
    /// <summary>
    /// The MovingContent/Rundown transform; its local space is the shared frame for the pivot, icon
    /// poses and the Hadal holder.
    /// </summary>
    private static Transform s_root;
    /// <summary>
    /// Pivot for scale and tilt in root-local space, halfway down the layer stack along its axis,
    /// fixed by Setup.
    /// </summary>
    private static Vector3 s_pivotLocal;
    /// <summary>
    /// True from a successful Setup until Forget; most per-frame work and every Restore call depend
    /// on it.
    /// </summary>
    private static bool s_setup;
    /// <summary>
    /// Number of layer updates where SyncInverse found a game-made change since the last report;
    /// cleared by the report in Tick.
    /// </summary>
    private static int s_external;
    /// <summary>
    /// Of those changes, how many had position or rotation taken as the game's absolute value
    /// rather than un-transformed.
    /// </summary>
    private static int s_absWrites;
    /// <summary>
    /// Last movement state, kept so the intro log line is written only when the state flips.
    /// </summary>
    private static bool s_lastMove;
    /// <summary>
    /// Raw settings text, null while the file is absent; CheckRundownKey rebuilds the config from
    /// it without rereading the file.
    /// </summary>
    private static string s_baseJson;
    /// <summary>
    /// Set after the selection dump; cleared whenever the page is hidden, so each showing of the
    /// page dumps once.
    /// </summary>
    private static bool s_selDumped;
    /// <summary>
    /// One-shot flag for the "selection screen first seen" log line.
    /// </summary>
    private static bool s_selFlagsLogged;
    /// <summary>
    /// Caps ring parent-chain log lines at 24 for the whole session.
    /// </summary>
    private static int s_selChainLogs;
    /// <summary>
    /// Limits selection warnings to the first three exceptions.
    /// </summary>
    private static int s_selErr;
    /// <summary>
    /// Unscaled time of the next Rescan; Apply pushes it two seconds ahead each time.
    /// </summary>
    private static float s_nextScan;
    /// <summary>
    /// Time of the last Setup; the tint fade-in counts from here, independent of when movement
    /// starts.
    /// </summary>
    private static float s_setupAt;
    /// <summary>
    /// One-shot flag for the tint statistics dump after each Setup.
    /// </summary>
    private static bool s_tintStats;
    private static int s_guixErr;
    /// <summary>
    /// Limits text effect warnings to three.
    /// </summary>
    private static int s_fxLogged;
    /// <summary>
    /// Root object of the Hadal copy; null when not built.
    /// </summary>
    private static GameObject s_hHolder;
    /// <summary>
    /// The copied expedition icon inside the Hadal holder, or null.
    /// </summary>
    private static Transform s_hIcon;
    /// <summary>
    /// Start time of the Hadal fade-in; reset whenever the holder is shown again.
    /// </summary>
    private static float s_hBorn;
    /// <summary>
    /// Root-local z for the Hadal icon, taken from the source icon's fixed pose.
    /// </summary>
    private static float s_hIconZ;
    /// <summary>
    /// Set once the fade-in has reached full alpha, after which sprite colours are no longer
    /// written.
    /// </summary>
    private static bool s_hFaded;
    /// <summary>
    /// Blocks further build attempts after a build threw, until DestroyHadal clears it.
    /// </summary>
    private static bool s_hFailed;
    /// <summary>
    /// Limits Hadal warnings to three.
    /// </summary>
    private static int s_hErr;

    /// <summary>
    /// Icon children whose pose is overridden; Rescan rebuilds the list but reuses entries with the
    /// same native pointer, keeping their captured game pose.
    /// </summary>
    private static readonly List<Pinned> s_pinned = new();

    /// <summary>
    /// Lets the settings file contain comments and trailing commas, with property names matched
    /// regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Until a settings file is read the config is disabled, so Tick only polls for the file.
    /// </summary>
    private static Config s_cfg = new() { Enabled = false };
    /// <summary>
    /// MinValue also stands for "file absent", so an absent file matches the initial stamp and
    /// causes no reload.
    /// </summary>
    private static DateTime s_cfgTime = DateTime.MinValue;
    /// <summary>
    /// Managed layers in LayerOrder order, followed by the vertical arrow when present.
    /// </summary>
    private static readonly List<LayerInfo> s_layers = new();
    /// <summary>
    /// Renderers under the Hide paths; Apply disables them each frame and Rescan or ResetAll turns
    /// them back on.
    /// </summary>
    private static readonly List<Renderer> s_hidden = new();
    /// <summary>
    /// Sprites eligible for retinting, each with the game colour it last saw.
    /// </summary>
    private static readonly List<Tinted> s_tint = new();
    /// <summary>
    /// First unscaled time the rundown root was found while the page showed; -1 means not yet seen,
    /// and WaitSeconds is measured from it.
    /// </summary>
    private static float s_seenAt = -1f;
    /// <summary>
    /// Rundown key the current config's overrides were chosen for.
    /// </summary>
    private static string s_activeKey = "";
    /// <summary>
    /// Last logged parent-chain text per ring, keyed by native pointer, so a chain is logged again
    /// only when it changes.
    /// </summary>
    private static readonly Dictionary<nint, string> s_selChain = new();
    /// <summary>
    /// Sprite colour records per selection ring, built on the first frame that ring gets a Tint.
    /// </summary>
    private static readonly Dictionary<nint, List<SelTint>> s_selTints = new();
    /// <summary>
    /// Name text scale seen the first time NameScale applied, so the factor multiplies the original
    /// and does not compound each frame.
    /// </summary>
    private static readonly Dictionary<nint, Vector3> s_selNameScale = new();
    /// <summary>
    /// Start of the movement blend-in; -1 while the map is not moving.
    /// </summary>
    private static float s_blendStart = -1f;
    /// <summary>
    /// Underlay settings string last applied to each text, so material changes happen only when the
    /// settings change.
    /// </summary>
    private static readonly Dictionary<nint, string> s_underlaid = new();
    /// <summary>
    /// Text a label showed before a glitch burst began, restored when the burst ends.
    /// </summary>
    private static readonly Dictionary<nint, string> s_baseText = new();
    /// <summary>
    /// Texts currently inside a glitch burst; adding to it marks the first frame of a burst.
    /// </summary>
    private static readonly HashSet<nint> s_glitching = new();
    /// <summary>
    /// Managed layers of the Hadal copy.
    /// </summary>
    private static readonly List<LayerInfo> s_hLayers = new();
    /// <summary>
    /// Hadal sprites with their target colours, faded in by alpha.
    /// </summary>
    private static readonly List<HSprite> s_hSprites = new();
    /// <summary>
    /// Serialised Hadal build settings; a change destroys the copy so it is rebuilt with the new
    /// values.
    /// </summary>
    private static string s_hKey = "";
    /// <summary>
    /// GUIX layer colour records, filled lazily by TintGuixLayers and cleared by ResetAll.
    /// </summary>
    private static readonly List<GuixLayerTint> s_guixLayers = new();

    /// <summary>
    /// Sits in a WorldEventAnimControl folder beside the plugin assembly; with no directory the
    /// path becomes relative.
    /// </summary>
    private static string ConfigPath =>
        Path.Combine(Path.GetDirectoryName(typeof(RundownHolo).Assembly.Location) ?? "", "WorldEventAnimControl", "RundownHolo.json");

    // ---- Config ----------------------------------------------------------------------------------

    private static Color SampleStops(List<float[]> stops, float u)
    {
        // Evenly spaced stops with smoothstep between neighbours: with 3 stops and u 0.75, pos is
        // 1.5, index 1 and t 0.5, giving the midpoint of stops 1 and 2. At u 1, index is capped at
        // count-2 and t is 1, so the last stop is returned. Callers ensure the list is not empty.
        int count = stops.Count;
        if (count == 1)
            return Stop(stops[0]);
        float pos = Mathf.Clamp01(u) * (count - 1);
        int index = Mathf.Min(count - 2, (int)pos);
        float t = pos - index;
        return Color.Lerp(Stop(stops[index]), Stop(stops[index + 1]), t * t * (3f - 2f * t));
    }

    /// <summary>
    /// The first LayerTints entry (in dictionary order) whose key is a suffix of the layer name and
    /// has at least three values wins; otherwise WhiteTint, or white when WhiteTint is too short.
    /// </summary>
    private static Color TintFor(string layer)
    {
        if (s_cfg.LayerTints != null)
        {
            foreach (KeyValuePair<string, float[]> tint in s_cfg.LayerTints)
            {
                if (layer.EndsWith(tint.Key) && tint.Value != null && tint.Value.Length >= 3)
                    return new Color(tint.Value[0], tint.Value[1], tint.Value[2]);
            }
        }
        if (s_cfg.WhiteTint == null || s_cfg.WhiteTint.Length < 3)
            return Color.white;
        return new Color(s_cfg.WhiteTint[0], s_cfg.WhiteTint[1], s_cfg.WhiteTint[2]);
    }

    // The base file with every matching "Rundowns" entry laid over it (key equal, or the active key ends in "_" + key).
    private static Config Effective(string json, string key)
    {
        // The override object replaces whole top-level properties, so a nested object in an
        // override replaces the base object instead of merging into it.
        var documentOptions = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        // A top-level value that is not an object gives a disabled config.
        var root = JsonNode.Parse(json, new JsonNodeOptions { PropertyNameCaseInsensitive = true }, documentOptions) as JsonObject;
        if (root == null)
            return new Config { Enabled = false };

        // With the active key "abc_2", both an entry "abc_2" and an entry "2" apply; matching
        // entries are laid over in file order, so later ones win.
        if (!string.IsNullOrEmpty(key) && root["Rundowns"] is JsonObject rundowns)
        {
            foreach (KeyValuePair<string, JsonNode> entry in rundowns)
            {
                if (entry.Value is not JsonObject overrides)
                    continue;
                if (entry.Key != key && !key.EndsWith("_" + entry.Key))
                    continue;
                foreach (KeyValuePair<string, JsonNode> prop in overrides)
                    root[prop.Key] = prop.Value != null ? JsonNode.Parse(prop.Value.ToJsonString()) : null;
            }
        }

        // The merged tree is serialised again and read with s_json, so case-insensitive names and
        // defaults from Config apply as for the base file.
        return JsonSerializer.Deserialize<Config>(root.ToJsonString(), s_json) ?? new Config { Enabled = false };
    }

    private static void CheckRundownKey()
    {
        // Runs every tick, but does work only when the key changes; an exception while reading the
        // key counts as the empty key.
        string key = "";
        try
        {
            key = RundownManager.ActiveRundownKey ?? "";
        }
        catch
        {
        }
        if (key == s_activeKey)
            return;
        s_activeKey = key;
        // With no file read yet, only the key is remembered; ReloadIfChanged uses it when the file
        // appears.
        if (s_baseJson == null)
            return;
        try
        {
            s_cfg = Effective(s_baseJson, key);
            EntryPoint.L.LogInfo($"RUNDOWNHOLO active rundown '{key}' -> Lean {s_cfg.Lean} Direction {s_cfg.Direction} IconAt ({s_cfg.IconAtX},{s_cfg.IconAtY}) layer tints {s_cfg.LayerTints?.Count}");
            // Restore drops the current setup so Setup recaptures everything under the new
            // per-rundown values.
            if (s_setup)
                Restore();
        }
        catch (Exception e)
        {
            EntryPoint.L.LogWarning("RUNDOWNHOLO rundown override: " + e.Message);
        }
    }

    private static void ReloadIfChanged()
    {
        // The key check runs every tick, while the file's timestamp is polled at most once per
        // second.
        CheckRundownKey();
        if (Time.unscaledTime < s_nextCheck)
            return;
        s_nextCheck = Time.unscaledTime + 1f;
        try
        {
            DateTime stamp = File.Exists(ConfigPath) ? File.GetLastWriteTimeUtc(ConfigPath) : DateTime.MinValue;
            if (stamp == s_cfgTime)
                return;
            // The stamp is stored before reading, so a file that fails to parse is not retried
            // until it is written again.
            s_cfgTime = stamp;
            Config old = s_cfg;
            // A MinValue stamp means the file is gone, which gives a disabled config.
            s_baseJson = stamp == DateTime.MinValue ? null : File.ReadAllText(ConfigPath);
            s_cfg = s_baseJson != null ? Effective(s_baseJson, s_activeKey) : new Config { Enabled = false };
            if (s_setup)
                Restore();

            EntryPoint.L.LogInfo($"RUNDOWNHOLO config: Enabled {s_cfg.Enabled} Offset ({s_cfg.OffsetX},{s_cfg.OffsetY}) Scale {s_cfg.Scale} Lean {s_cfg.Lean} Tip {s_cfg.Tip} Spin {s_cfg.SpinTop}+{s_cfg.SpinStep} Hide {s_cfg.Hide.Count} TintWhites {s_cfg.TintWhites} | Hadal {s_cfg.Hadal?.Enabled} ({s_cfg.Hadal?.OffsetX},{s_cfg.Hadal?.OffsetY})");

            // HadalKey covers only the settings baked into the copy at build time, so motion
            // settings change live without a rebuild.
            string hadalKey = HadalKey(s_cfg.Hadal);
            if (hadalKey != s_hKey)
            {
                s_hKey = hadalKey;
                DestroyHadal();
            }
            if (s_setup && (string.Join("|", old.Hide) != string.Join("|", s_cfg.Hide) || old.TintWhites != s_cfg.TintWhites))
                Restore();
        }
        catch (Exception e)
        {
            EntryPoint.L.LogWarning("RUNDOWNHOLO config: " + e.Message);
        }
    }

    /// <summary>
    /// Order each tick: reload settings, drop state if the managed objects died, stop while the
    /// page is hidden, apply ring settings, run Setup after the wait, then move the map and the
    /// Hadal copy.
    /// </summary>
    public static void Tick()
    {
        ReloadIfChanged();
        // Alive fails once the root or any managed layer has been destroyed; ResetAll restores
        // what survives and Forget clears the lists so a fresh Setup follows.
        if (s_setup && !Alive())
        {
            EntryPoint.L.LogInfo("RUNDOWNHOLO page objects gone - survivors put back, set up again when the page shows");
            ResetAll();
            Forget();
        }

        MainMenuGuiLayer menu = MainMenuGuiLayer.Current;
        CM_PageRundown_New page = menu != null ? menu.PageRundownNew : null;
        // While the page is hidden the wait timer and selection dump reset; no managed transform
        // is restored here.
        if (page == null || !page.gameObject.activeInHierarchy)
        {
            s_seenAt = -1f;
            s_selDumped = false;
            return;
        }
        // A disabled config restores once, then every later tick returns here with nothing set up.
        if (!s_cfg.Enabled)
        {
            if (s_setup)
                Restore();
            return;
        }

        // Ring handling is isolated so its failure cannot stop the map; only the first three
        // exceptions are logged.
        try
        {
            Selections(page);
        }
        catch (Exception e)
        {
            if (s_selErr++ < 3)
                EntryPoint.L.LogWarning("RUNDOWNHOLO selections: " + e?.ToString());
        }

        if (!s_setup)
        {
            Transform root = page.transform.Find("MovingContent/Rundown");
            if (root == null)
                return;
            // WaitSeconds counts from the first tick the root was found: with 3 s and the root
            // seen at t 10, Setup runs on the first tick at or after t 13.
            if (s_seenAt < 0f)
                s_seenAt = Time.unscaledTime;
            if (Time.unscaledTime - s_seenAt < s_cfg.WaitSeconds)
                return;
            Setup(root);
            // Setup returns without setting s_setup when there are fewer than two layers, having
            // pushed s_seenAt forward so the attempt repeats after another wait.
            if (!s_setup)
                return;
        }

        // With MoveAfterIntroOnly the map waits for the page's intro flag; while move is false
        // Apply hands poses back to the game.
        bool move = !s_cfg.MoveAfterIntroOnly || page.m_cortexIntroIsDone;
        if (move != s_lastMove)
        {
            EntryPoint.L.LogInfo($"RUNDOWNHOLO page intro done = {page.m_cortexIntroIsDone} -> map movement {(move ? "on" : "off (game's own)")}");
            s_lastMove = move;
        }

        // Unscaled time keeps the motion independent of the game's time scale.
        Apply(Time.unscaledDeltaTime, move);
        try
        {
            HadalTick(Time.unscaledDeltaTime, move);
        }
        catch (Exception e)
        {
            if (s_hErr++ < 3)
                EntryPoint.L.LogWarning("RUNDOWNHOLO hadal: " + e?.ToString());
        }

        // Counts build up between reports and are logged at most once per ten seconds, then
        // cleared.
        if (s_external > 0 && Time.unscaledTime >= s_nextReport)
        {
            EntryPoint.L.LogInfo($"RUNDOWNHOLO the game moved managed transforms {s_external} times in the last 10 s (taken as new bases, {s_absWrites} of them the game's own absolute pose)");
            s_external = 0;
            s_absWrites = 0;
            s_nextReport = Time.unscaledTime + 10f;
        }
    }

    private static bool Alive()
    {
        // A missing root or any destroyed managed layer counts as dead; pinned icons and sprites
        // are not checked.
        if (s_root == null)
            return false;
        foreach (LayerInfo layer in s_layers)
        {
            if (layer.M.T == null)
                return false;
        }
        return true;
    }

    // ---- Rundown selection rings ---------------------------------------------------------------

    private static SelectorDef SelectorFor(string key)
    {
        // Exact key or "_"-suffix matches are tried in dictionary order with "*" skipped; "*" is
        // the fallback, and an empty key can only get "*".
        if (s_cfg.Selectors == null || s_cfg.Selectors.Count == 0)
            return null;
        if (!string.IsNullOrEmpty(key))
        {
            foreach (KeyValuePair<string, SelectorDef> entry in s_cfg.Selectors)
            {
                if (entry.Key == "*")
                    continue;
                if (entry.Key == key || key.EndsWith("_" + entry.Key))
                    return entry.Value;
            }
        }
        return s_cfg.Selectors.TryGetValue("*", out SelectorDef any) ? any : null;
    }

    /// <summary>
    /// Enforces ring settings every frame; each write is guarded by a difference check, so values
    /// the game leaves alone are not rewritten.
    /// </summary>
    private static void Selections(CM_PageRundown_New page)
    {
        var selections = page.m_rundownSelections;
        if (selections == null || s_cfg.Selectors == null || s_cfg.Selectors.Count == 0)
            return;

        // The dump runs once per showing of the page when Dump is set.
        if (!s_selDumped && s_cfg.Dump)
        {
            s_selDumped = true;
            var dump = new StringBuilder($"RUNDOWNHOLO selections ({selections.Count}) revealed {page.m_rundownIsRevealed} revealing {page.m_isRevealing} selectionRevealed {page.m_selectionIsRevealed}:");
            for (int i = 0; i < selections.Count; i++)
            {
                CM_RundownSelection sel = selections[i];
                if (sel == null)
                {
                    dump.Append($"\n  {i}: null");
                    continue;
                }
                Transform t = sel.transform;
                dump.Append($"\n  {i}: '{sel.gameObject.name}' active {sel.gameObject.activeSelf}/{sel.gameObject.activeInHierarchy} key '{sel.RundownKey}' used {sel.m_isUsed} pos {V(t.localPosition)} scale {V(t.localScale)} text '{(sel.m_rundownText != null ? sel.m_rundownText.text : "-")}' kids {t.childCount} parent '{(t.parent != null ? t.parent.name : "-")}'");
            }
            EntryPoint.L.LogInfo(dump.ToString());
        }

        // The first rundown is taken as either no active key or a key ending in "_0".
        bool firstRundown = string.IsNullOrEmpty(s_activeKey) || s_activeKey.EndsWith("_0");
        if (!s_selFlagsLogged)
        {
            s_selFlagsLogged = true;
            EntryPoint.L.LogInfo($"RUNDOWNHOLO selection screen first seen: rundownRevealed {page.m_rundownIsRevealed} revealing {page.m_isRevealing} selectionRevealed {page.m_selectionIsRevealed} key '{s_activeKey}'");
        }
        // Nothing is changed once the rundown is revealed; during the reveal animation only the
        // first rundown keeps its ring settings.
        if (page.m_rundownIsRevealed || (page.m_isRevealing && !firstRundown))
            return;

        for (int i = 0; i < selections.Count; i++)
        {
            CM_RundownSelection sel = selections[i];
            if (sel == null)
                continue;
            // Each ring is matched by its own rundown key, not by the active one.
            SelectorDef def = SelectorFor(sel.RundownKey ?? "");
            if (def == null)
                continue;

            GameObject go = sel.gameObject;
            // Show false deactivates the ring and skips every other setting; true activates it;
            // null leaves activity to the game.
            if (def.Show == false)
            {
                if (go.activeSelf)
                    go.SetActive(false);
                continue;
            }
            if (def.Show == true && !go.activeSelf)
                go.SetActive(true);
            // Used falls back to Show, and nothing happens when both are null; rings are marked
            // used here but never unmarked.
            if ((def.Used ?? def.Show ?? false) && !sel.m_isUsed)
                sel.SetIsUsed(true);

            if (def.Flat.HasValue)
            {
                GUIX_Layer guix = sel.m_guixLayer;
                Transform layerT = guix != null ? guix.transform : null;
                if (layerT != null)
                {
                    // Flat true levels the GUIX layer, false puts back the game's stored original
                    // rotation; the 0.2 degree tolerance avoids writing every frame.
                    Quaternion want = def.Flat.Value ? Quaternion.identity : sel.m_originalRotation;
                    if (Quaternion.Angle(layerT.localRotation, want) > 0.2f)
                        layerT.localRotation = want;

                    // Logs the rotation and scale chain up to the page, at most 24 lines in total;
                    // angles are rounded to 5 degrees so small motion does not produce new lines.
                    if (s_selChainLogs < 24)
                    {
                        var chain = new StringBuilder();
                        for (Transform at = layerT; at != null && at != page.transform; at = at.parent)
                        {
                            Vector3 euler = at.localEulerAngles;
                            Vector3 scale = at.localScale;
                            chain.Append($"{at.name}[{Mathf.Round(euler.x / 5f) * 5f:F0},{Mathf.Round(euler.y / 5f) * 5f:F0},{Mathf.Round(euler.z / 5f) * 5f:F0} s{scale.x:F1},{scale.y:F1},{scale.z:F1}] < ");
                        }
                        nint ptr = sel.Pointer;
                        string text = chain.ToString();
                        if (!s_selChain.TryGetValue(ptr, out string known) || known != text)
                        {
                            s_selChain[ptr] = text;
                            s_selChainLogs++;
                            Vector3 world = layerT.rotation.eulerAngles;
                            EntryPoint.L.LogInfo($"RUNDOWNHOLO ring '{sel.RundownKey}' t {Time.unscaledTime:F1} revealing {page.m_isRevealing} selRevealed {page.m_selectionIsRevealed} world ({world.x:F0},{world.y:F0},{world.z:F0}) kids {layerT.childCount} chain {text}");
                        }
                    }
                }
            }

            Transform t = sel.transform;
            // Flat true also levels the ring transform itself; false leaves that transform to the
            // game.
            if (def.Flat == true && Quaternion.Angle(t.localRotation, Quaternion.identity) > 0.2f)
                t.localRotation = Quaternion.identity;

            if (def.Pos != null && def.Pos.Length >= 2)
            {
                // Two values set x and y and keep the current z; a third value sets z; changes
                // under 0.01 units are ignored.
                var pos = new Vector3(def.Pos[0], def.Pos[1], def.Pos.Length >= 3 ? def.Pos[2] : t.localPosition.z);
                if ((t.localPosition - pos).sqrMagnitude > 0.0001f)
                    t.localPosition = pos;
            }
            if (def.Scale.HasValue && def.Scale.Value > 0f)
            {
                Vector3 scale = Vector3.one * def.Scale.Value;
                if ((t.localScale - scale).sqrMagnitude > 1e-06f)
                    t.localScale = scale;
            }

            if (sel.m_rundownText != null)
            {
                if (def.Name != null && sel.m_rundownText.text != def.Name)
                    sel.m_rundownText.text = def.Name;
                if (def.NamePos != null && def.NamePos.Length >= 2)
                {
                    // Unlike Pos, a missing z here means 0.
                    var namePos = new Vector3(def.NamePos[0], def.NamePos[1], def.NamePos.Length >= 3 ? def.NamePos[2] : 0f);
                    if ((sel.m_rundownText.transform.localPosition - namePos).sqrMagnitude > 0.0001f)
                        sel.m_rundownText.transform.localPosition = namePos;
                }
                Transform nameT = sel.m_rundownText.transform;
                if (def.NameScale.HasValue && def.NameScale.Value > 0f)
                {
                    // Base scale is recorded the first time, so a base of 2 with NameScale 0.5
                    // gives 1 on every frame rather than halving again.
                    if (!s_selNameScale.TryGetValue(nameT.Pointer, out Vector3 baseScale))
                    {
                        baseScale = nameT.localScale;
                        s_selNameScale[nameT.Pointer] = baseScale;
                    }
                    Vector3 nameScale = baseScale * def.NameScale.Value;
                    if ((nameT.localScale - nameScale).sqrMagnitude > 1e-08f)
                        nameT.localScale = nameScale;
                }
                if (def.NameRot != null && def.NameRot.Length >= 3)
                {
                    Quaternion rot = Quaternion.Euler(def.NameRot[0], def.NameRot[1], def.NameRot[2]);
                    if (Quaternion.Angle(nameT.localRotation, rot) > 0.1f)
                        nameT.localRotation = rot;
                }
            }

            if (def.Tint != null && def.Tint.Length >= 3)
            {
                // The sprite list is cached per ring on first use, so sprites created later under
                // the ring are not tinted.
                if (!s_selTints.TryGetValue(sel.Pointer, out List<SelTint> tints))
                {
                    tints = new List<SelTint>();
                    foreach (SpriteRenderer sr in sel.GetComponentsInChildren<SpriteRenderer>(true))
                    {
                        if (sr != null)
                            tints.Add(new SelTint { R = sr });
                    }
                    s_selTints[sel.Pointer] = tints;
                }
                var tint = new Color(def.Tint[0], def.Tint[1], def.Tint[2]);
                foreach (SelTint st in tints)
                {
                    if (st.R == null)
                        continue;
                    Color current = st.R.color;
                    // A colour that differs from what was last written means the game changed it;
                    // that becomes the new game colour to tint from.
                    if (!st.Written || current != st.Last)
                    {
                        st.Game = current;
                        st.Written = false;
                    }
                    Color game = st.Game;
                    float max = Mathf.Max(game.r, Mathf.Max(game.g, game.b));
                    // Keeps the game's brightness: game (0.5,0.4,0.2) has max 0.5, so tint (0,1,1)
                    // gives (0,0.5,0.5) with the game's alpha.
                    var want = new Color(tint.r * max, tint.g * max, tint.b * max, game.a);
                    if (!st.Written || want != st.Last)
                    {
                        st.R.color = want;
                        // Last is read back from the renderer so next frame's comparison is
                        // against the value the renderer actually holds.
                        st.Last = st.R.color;
                        st.Written = true;
                    }
                }
            }
        }
    }

    // ---- Setup ---------------------------------------------------------------------------------

    private static void Forget()
    {
        // Clears references only and restores nothing, so ResetAll must run first while the
        // objects still exist; the Hadal copy is destroyed here too.
        s_blendStart = -1f;
        DestroyHadal();
        s_layers.Clear();
        s_hidden.Clear();
        s_tint.Clear();
        s_pinned.Clear();
        s_root = null;
        s_setup = false;
        s_seenAt = -1f;
    }

    private static int LayerOrder(string n)
    {
        // "surface" sorts first, a numeric suffix sorts by its number, a name without one sorts at
        // 8 and "Ext" sorts last at 9: "GUIX_layer_3" gives 3.
        if (n.EndsWith("surface"))
            return 0;
        if (n.EndsWith("Ext"))
            return 9;
        int underscore = n.LastIndexOf('_');
        if (underscore < 0 || !int.TryParse(n.Substring(underscore + 1), out int order))
            return 8;
        return order;
    }

    private static Transform FindPrefix(Transform t, string prefix, int depth)
    {
        // Depth-first search where t itself can match; depth 3 looks at t and three levels below
        // it.
        if (t.name.StartsWith(prefix))
            return t;
        if (depth <= 0)
            return null;
        for (int i = 0; i < t.childCount; i++)
        {
            Transform found = FindPrefix(t.GetChild(i), prefix, depth - 1);
            if (found != null)
                return found;
        }
        return null;
    }

    // Path parts match child-name prefixes; a part starting with "~" matches at any depth.
    private static void FindPath(Transform t, string[] parts, int k, List<Transform> outList)
    {
        // Every branch that matches is collected, so one path can yield several transforms.
        if (k == parts.Length)
        {
            outList.Add(t);
            return;
        }
        // For "A/~B/C", a child of t starting with A, then any descendant of it starting with B,
        // then a direct child of that starting with C.
        if (parts[k].StartsWith("~"))
        {
            FindDeepAll(t, parts[k].Substring(1), parts, k, outList);
            return;
        }
        for (int i = 0; i < t.childCount; i++)
        {
            Transform child = t.GetChild(i);
            if (child.name.StartsWith(parts[k]))
                FindPath(child, parts, k + 1, outList);
        }
    }

    private static void FindDeepAll(Transform t, string prefix, string[] parts, int k, List<Transform> outList)
    {
        for (int i = 0; i < t.childCount; i++)
        {
            Transform child = t.GetChild(i);
            // Descent stops at a matching node, so descendants of a match are not searched again
            // for the same prefix.
            if (child.name.StartsWith(prefix))
                FindPath(child, parts, k + 1, outList);
            else
                FindDeepAll(child, prefix, parts, k, outList);
        }
    }

    private static string V(Vector3 v) => $"({v.x:F2},{v.y:F2},{v.z:F2})";

    /// <summary>
    /// Collects the root's direct GUIX_layer_ children, sorted by LayerOrder, and derives the stack
    /// axis, pivot and per-layer spin centres before capturing every base pose.
    /// </summary>
    private static void Setup(Transform root)
    {
        var layers = new List<Transform>();
        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (child.name.StartsWith("GUIX_layer_"))
                layers.Add(child);
        }
        // An axis needs two layers; with fewer, the wait restarts and Setup runs again later.
        if (layers.Count < 2)
        {
            EntryPoint.L.LogWarning($"RUNDOWNHOLO only {layers.Count} GUIX layers under {root.name}");
            s_seenAt = Time.unscaledTime;
            return;
        }
        layers.Sort((a, b) => LayerOrder(a.name).CompareTo(LayerOrder(b.name)));

        Transform arrow = root.Find("VerticalArrow");
        Transform farthest = layers[0];
        foreach (Transform t in layers)
        {
            // Ext layers are left out when choosing the farthest layer, so they do not stretch the
            // axis.
            if (!t.name.EndsWith("Ext") && Vector3.Distance(t.position, layers[0].position) > Vector3.Distance(farthest.position, layers[0].position))
                farthest = t;
        }
        Vector3 axis = farthest.position - layers[0].position;
        // When the layers coincide, the root's down direction serves as the axis.
        if (axis.sqrMagnitude < 1e-06f)
            axis = -root.up;
        axis.Normalize();

        Transform hole = FindPrefix(layers[0], "Rundown_Center_Hole", 3);
        Vector3 top = hole != null ? hole.position : layers[0].position;
        float depth = Vector3.Dot(farthest.position - top, axis);
        // Top at (0,0,0) and farthest at (0,-10,0) give axis (0,-1,0), depth 10 and pivot
        // (0,-5,0).
        Vector3 pivot = top + axis * (depth * 0.5f);

        s_root = root;
        s_pivotLocal = root.InverseTransformPoint(pivot);
        s_layers.Clear();
        s_hidden.Clear();
        s_tint.Clear();
        s_pinned.Clear();

        var managed = new List<Transform>(layers);
        if (arrow != null)
            managed.Add(arrow);
        Vector3 axisRoot = root.InverseTransformDirection(axis).normalized;
        foreach (Transform t in managed)
        {
            // The arrow is tilted, scaled and offset with the layers but only GUIX layers spin;
            // Capture takes the current local pose as the base.
            var info = new LayerInfo { M = new Managed { T = t }, Spins = layers.Contains(t) };
            info.M.Capture();
            info.AxisRoot = axisRoot;
            info.CenterRoot = root.InverseTransformPoint(top + axis * Vector3.Dot(t.position - top, axis));
            s_layers.Add(info);
        }

        // Rescan reads s_root and s_layers, so it must follow their assignment.
        Rescan();
        s_setup = true;
        s_external = 0;
        s_nextReport = Time.unscaledTime + 10f;
        s_nextScan = Time.unscaledTime + 2f;
        s_setupAt = Time.unscaledTime;
        s_blendStart = -1f;
        s_tintStats = false;

        if (s_cfg.Dump)
        {
            var sb = new StringBuilder();
            sb.Append($"RUNDOWNHOLO setup: root {root.name} pos {V(root.position)} scale {V(root.lossyScale)} | axis {V(axis)} top {V(top)} depth {depth:F2} pivot(local) {V(s_pivotLocal)} | hidden {s_hidden.Count} renderers | tint {s_tint.Count} sprites | icons {s_pinned.Count}\n");
            foreach (LayerInfo layer in s_layers)
                sb.Append($"  {layer.M.T.name}: pos {V(layer.M.T.position)} local {V(layer.M.BasePos)} kids {layer.M.T.childCount} icons {layer.Icons}\n");
            foreach (Pinned pin in s_pinned)
                sb.Append($"  icon {pin.T.name} under {pin.L.M.T.name}: root-local {V(root.InverseTransformPoint(pin.T.position))}\n");
            EntryPoint.L.LogInfo(sb.ToString().TrimEnd());
        }
    }

    // Refreshes the icon pins, hidden renderers, tinted sprites and radial positions; existing entries are kept.
    private static void Rescan()
    {
        var oldPins = new Dictionary<nint, Pinned>();
        foreach (Pinned pin in s_pinned)
        {
            if (pin.T != null)
                oldPins[pin.T.Pointer] = pin;
        }
        s_pinned.Clear();
        foreach (LayerInfo layer in s_layers)
        {
            layer.Icons = 0;
            if (!layer.Spins || layer.M.T == null)
                continue;
            Transform t = layer.M.T;
            Transform hole = FindPrefix(t, "Rundown_Center_Hole", 4);
            // The spin centre is the centre hole in layer-local space with z zeroed, or the layer
            // origin when no hole lies within four levels.
            Vector3 center = hole != null ? t.InverseTransformPoint(hole.position) : Vector3.zero;
            center.z = 0f;
            layer.SpinCenter = center;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                // Pins the direct child that contains an icon, since that child's pose is what
                // Apply overrides.
                CM_ExpeditionIcon_New icon = child.GetComponentInChildren<CM_ExpeditionIcon_New>(true);
                if (icon == null)
                    continue;
                layer.Icons++;
                // With IconUpright off, icons are still counted for the dump but none are pinned.
                if (!s_cfg.IconUpright)
                    continue;
                if (!oldPins.TryGetValue(child.Pointer, out Pinned pin))
                    pin = new Pinned { T = child, L = layer };
                try
                {
                    // If ExpIndex throws, Exp keeps its previous value (-1 for a new pin), which
                    // turns off every per-expedition lookup for that icon.
                    pin.Exp = icon.ExpIndex;
                }
                catch
                {
                }
                s_pinned.Add(pin);
            }
        }

        // Previously hidden renderers are re-enabled before rebuilding the list, so a path removed
        // from Hide shows again; Apply disables the new list.
        foreach (Renderer r in s_hidden)
        {
            if (r != null && !r.enabled)
                r.enabled = true;
        }
        s_hidden.Clear();
        // Hide entries are slash-separated paths relative to the rundown root, in FindPath syntax.
        foreach (string path in s_cfg.Hide)
        {
            var found = new List<Transform>();
            FindPath(s_root, path.Split('/'), 0, found);
            foreach (Transform t in found)
            {
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
                {
                    if (r != null)
                        s_hidden.Add(r);
                }
            }
        }

        var oldTints = new Dictionary<nint, Tinted>();
        foreach (Tinted tinted in s_tint)
        {
            if (tinted.R != null)
                oldTints[tinted.R.Pointer] = tinted;
        }
        s_tint.Clear();
        if (s_cfg.TintWhites)
        {
            foreach (LayerInfo layer in s_layers)
            {
                if (layer.M.T == null)
                    continue;
                string layerName = layer.M.T.name;
                foreach (SpriteRenderer sr in layer.M.T.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    // Hidden sprites and sprites under an expedition icon are never retinted.
                    if (sr == null || s_hidden.Contains(sr) || sr.GetComponentInParent<CM_ExpeditionIcon_New>() != null)
                        continue;
                    if (!oldTints.TryGetValue(sr.Pointer, out Tinted tinted))
                        tinted = new Tinted { R = sr, Layer = layerName };
                    s_tint.Add(tinted);
                }
            }
        }

        // Radial tints give each sprite a coordinate U along the layer's radius; when several keys
        // match a layer name, the last one in dictionary order wins.
        if (s_cfg.RadialTints != null)
        {
            foreach (LayerInfo layer in s_layers)
            {
                if (layer.M.T == null)
                    continue;
                RadialDef radial = null;
                foreach (KeyValuePair<string, RadialDef> entry in s_cfg.RadialTints)
                {
                    if (layer.M.T.name.EndsWith(entry.Key))
                        radial = entry.Value;
                }
                if (radial == null || radial.Colors == null || radial.Colors.Count == 0)
                    continue;

                Transform t = layer.M.T;
                Transform hole = FindPrefix(t, "Rundown_Center_Hole", 3);
                Vector3 center = hole != null ? t.InverseTransformPoint(hole.position) : Vector3.zero;
                var inLayer = new List<Tinted>();
                float farthest = 0f;
                foreach (Tinted tinted in s_tint)
                {
                    if (tinted.R == null || tinted.Layer != t.name)
                        continue;
                    // Distance in the layer's local XY plane from the centre hole, or from the
                    // layer origin when there is none.
                    Vector3 d = t.InverseTransformPoint(tinted.R.transform.position) - center;
                    d.z = 0f;
                    tinted.U = d.magnitude;
                    farthest = Mathf.Max(farthest, tinted.U);
                    inLayer.Add(tinted);
                }
                // U is distance over Max, or over the farthest sprite when Max is 0: farthest 200
                // and a sprite at 50 gives 0.25; Max 100 and a sprite at 150 clamps to 1.
                float max = radial.Max > 0f ? radial.Max : Mathf.Max(0.001f, farthest);
                foreach (Tinted tinted in inLayer)
                    tinted.U = Mathf.Clamp01(tinted.U / max);
            }
        }
    }

    // ---- Per frame -----------------------------------------------------------------------------

    private static void Apply(float dt, bool move)
    {
        Camera cam = Camera.main;
        Vector3 camForward = Vector3.forward;
        Vector3 camRight = Vector3.right;
        if (cam != null)
        {
            // Camera axes are converted into root-local space, where the managed poses live;
            // without a camera the root's own axes are used.
            camForward = s_root.InverseTransformDirection(cam.transform.forward);
            camRight = s_root.InverseTransformDirection(cam.transform.right);
        }
        Quaternion tilt = Quaternion.AngleAxis(s_cfg.Lean, camForward) * Quaternion.AngleAxis(s_cfg.Tip, camRight);
        // A Scale of zero or less counts as 1.
        float scale = s_cfg.Scale <= 0f ? 1f : s_cfg.Scale;
        var offset = new Vector3(s_cfg.OffsetX, s_cfg.OffsetY, 0f);

        // The blend timer restarts each time movement switches on.
        if (!move)
            s_blendStart = -1f;
        else if (s_blendStart < 0f)
            s_blendStart = Time.unscaledTime;
        float blend = !move ? 0f : s_cfg.BlendIn <= 0f ? 1f : Mathf.Clamp01((Time.unscaledTime - s_blendStart) / s_cfg.BlendIn);
        // Smoothstep of elapsed over BlendIn: with BlendIn 1.5, after 0.75 s the ratio 0.5 stays
        // 0.5, after 0.375 s the ratio 0.25 becomes 0.15625.
        blend = blend * blend * (3f - 2f * blend);
        tilt = Quaternion.Slerp(Quaternion.identity, tilt, blend);
        scale = Mathf.Lerp(1f, scale, blend);
        offset *= blend;

        // Tint fades in from Setup regardless of movement, with the same smoothstep.
        float tintBlend = s_cfg.BlendIn <= 0f ? 1f : Mathf.Clamp01((Time.unscaledTime - s_setupAt) / s_cfg.BlendIn);
        tintBlend = tintBlend * tintBlend * (3f - 2f * tintBlend);

        if (Time.unscaledTime >= s_nextScan)
        {
            s_nextScan = Time.unscaledTime + 2f;
            Rescan();
        }

        int spinIndex = 0;
        foreach (LayerInfo layer in s_layers)
        {
            Managed m = layer.M;
            // Runs before the write, so a move by the game since the last frame becomes the new
            // base instead of being overwritten.
            if (m.SyncInverse())
                s_external++;
            if (!move)
            {
                // With movement off, the base pose is put back once and the stored transform
                // parameters return to identity.
                if (m.Written)
                {
                    m.Reset();
                    m.Tilt = Quaternion.identity;
                    m.Spin = Quaternion.identity;
                    m.K = 1f;
                    m.Off = Vector3.zero;
                }
                continue;
            }
            if (!m.Written)
                m.Capture();
            Quaternion spin = Quaternion.identity;
            if (layer.Spins)
            {
                // Degrees per second for each spinning layer are SpinTop + index × SpinStep, times
                // SpinScale, reversed by a negative Direction: SpinTop 10 and SpinStep 5 give the
                // third spinning layer 20°/s, or -20 with Direction -1.
                float speed = (s_cfg.SpinTop + spinIndex * s_cfg.SpinStep) * s_cfg.SpinScale * (s_cfg.Direction < 0 ? -1f : 1f);
                spinIndex++;
                // The spin eases in with the movement blend; % 360 keeps the angle small, and for
                // negative speeds it runs toward -360.
                layer.Angle = (layer.Angle + speed * blend * dt) % 360f;
                spin = Quaternion.AngleAxis(layer.Angle, Vector3.forward);
            }
            m.WriteT(tilt, spin, scale, offset, s_pivotLocal, layer.SpinCenter);
        }

        foreach (Pinned pin in s_pinned)
        {
            // Icons are only written while the map moves; otherwise they get the game's pose back.
            if (!move)
            {
                pin.Reset();
                continue;
            }
            if (pin.T == null || pin.L.M.T == null)
                continue;

            // On the first moving frame the icon's game pose is converted through the layer's base
            // pose into root-local space, where it would sit in the still map; Fixed is not
            // cleared by Reset, so this pose is kept for the life of the pin.
            if (!pin.Fixed)
            {
                pin.GamePos = pin.T.localPosition;
                pin.GameRot = pin.T.localRotation;
                Managed lm = pin.L.M;
                pin.FixPos = lm.BasePos + lm.BaseRot * Vector3.Scale(lm.BaseScale, pin.GamePos);
                pin.FixRot = lm.BaseRot * pin.GameRot;
                pin.Fixed = true;
                EntryPoint.L.LogInfo($"RUNDOWNHOLO icon {pin.T.name} (exp {pin.Exp}): root-local {V(pin.FixPos)} rot {V(pin.FixRot.eulerAngles)}");
            }

            float atX = s_cfg.IconAtX;
            float atY = s_cfg.IconAtY;
            // IconAtExp is keyed by the expedition index as a string such as "2" and needs at
            // least x and y.
            if (pin.Exp >= 0 && s_cfg.IconAtExp != null && s_cfg.IconAtExp.TryGetValue(pin.Exp.ToString(), out float[] expAt) && expAt != null && expAt.Length >= 2)
            {
                atX = expAt[0];
                atY = expAt[1];
            }
            // IconUseAt places the icon at absolute root-local x and y, keeping its fixed z;
            // otherwise the configured offset is added to the fixed pose.
            Vector3 pos = s_cfg.IconUseAt ? new Vector3(atX, atY, pin.FixPos.z) : pin.FixPos + new Vector3(s_cfg.IconOffsetX, s_cfg.IconOffsetY, 0f);

            bool glitching = false;
            bool dark = false;
            bool fading = false;
            float fade = 0f;
            // IconGlitchExp values are period, duration, seed, step length, x amplitude and y
            // amplitude; the burst only runs for icons with a known expedition index.
            if (pin.Exp >= 0 && s_cfg.IconGlitchExp != null && s_cfg.IconGlitchExp.TryGetValue(pin.Exp.ToString(), out float[] glitch) && glitch != null && glitch.Length >= 6
                && GlitchEvent(Time.unscaledTime, glitch[0], glitch[1], (int)glitch[2], out float phase))
            {
                glitching = true;
                // The step changes every glitch[3] seconds, so the jump and the dark flag hold
                // still within a step.
                int step = (int)Mathf.Floor(Time.unscaledTime / Mathf.Max(0.01f, glitch[3]));
                // For the first 80 % of a burst the icon jumps by up to the amplitude in each axis
                // and goes dark on about 35 % of steps; the last 20 % is a fade back.
                if (phase <= 0.8f)
                {
                    pos += new Vector3((Hash01(step, (int)glitch[2] + 29) - 0.5f) * 2f * glitch[4], (Hash01(step, (int)glitch[2] + 31) - 0.5f) * 2f * glitch[5], 0f);
                    dark = Hash01(step, (int)glitch[2] + 19) < 0.35f;
                }
                else
                {
                    fading = true;
                    fade = Mathf.Clamp01((phase - 0.8f) / 0.2f);
                }
            }

            // At blend 0 the icon sits at its fixed pose, and it eases toward the target as
            // movement blends in.
            pos = Vector3.Lerp(pin.FixPos, pos, blend);
            // World pose is set from root-local values, so the icon ignores its layer's tilt and
            // spin.
            pin.T.position = s_root.TransformPoint(pos);
            Quaternion iconRot = s_cfg.IconRot != null && s_cfg.IconRot.Length >= 3 ? Quaternion.Euler(s_cfg.IconRot[0], s_cfg.IconRot[1], s_cfg.IconRot[2]) : Quaternion.identity;
            pin.T.rotation = Quaternion.Slerp(s_root.rotation * pin.FixRot, s_root.rotation * iconRot, blend);

            float[] box = s_cfg.IconBoxColor;
            if (pin.Exp >= 0 && s_cfg.IconBoxColorExp != null && s_cfg.IconBoxColorExp.TryGetValue(pin.Exp.ToString(), out float[] expBox) && expBox != null && expBox.Length >= 3)
                box = expBox;
            // Box colour goes to StretchLine sprites only and keeps their alpha; during a burst
            // they show white, 5 % of the box colour when dark, then ease from white to the box
            // colour by fade² in the last fifth.
            if (box != null && box.Length >= 3)
            {
                foreach (SpriteRenderer sr in pin.T.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (sr == null || !sr.gameObject.name.StartsWith("StretchLine"))
                        continue;
                    Color current = sr.color;
                    var want = new Color(box[0], box[1], box[2], current.a);
                    if (glitching)
                    {
                        if (fading)
                            want = Color.Lerp(new Color(1f, 1f, 1f, current.a), want, fade * fade);
                        else if (dark)
                            want = new Color(box[0] * 0.05f, box[1] * 0.05f, box[2] * 0.05f, current.a);
                        else
                            want = new Color(1f, 1f, 1f, current.a);
                    }
                    if (current != want)
                        sr.color = want;
                }
            }

            pin.LastPos = pin.T.localPosition;
            pin.LastRot = pin.T.localRotation;
            pin.Written = true;
        }

        foreach (Pinned pin in s_pinned)
        {
            if (pin.T == null)
                continue;
            // A per-expedition effect list replaces the global TextFx for that icon; the global
            // one needs Enabled and at least two colours.
            if (pin.Exp >= 0 && s_cfg.TextFxExp != null && s_cfg.TextFxExp.TryGetValue(pin.Exp.ToString(), out List<TextFxDef> fxList) && fxList != null && fxList.Count > 0)
            {
                foreach (TextFxDef fx in fxList)
                    TextFx(pin.T, fx);
                continue;
            }
            if (s_cfg.TextFx != null && s_cfg.TextFx.Enabled && s_cfg.TextFx.Colors != null && s_cfg.TextFx.Colors.Count >= 2)
                TextFx(pin.T, s_cfg.TextFx);
        }

        // Hidden renderers are disabled again each frame in case the game turns them back on.
        foreach (Renderer r in s_hidden)
        {
            if (r != null && r.enabled)
                r.enabled = false;
        }

        // A one-time report 2.5 s after Setup: game colours above 1 count as glowing, those with
        // saturation over WhiteMaxSaturation as coloured with the five most frequent listed, the
        // rest as white/grey.
        if (!s_tintStats && s_cfg.Dump && Time.unscaledTime - s_setupAt > 2.5f && s_tint.Count > 0)
        {
            s_tintStats = true;
            var sb = new StringBuilder($"RUNDOWNHOLO tint stats (rundown '{s_activeKey}', TintAll {s_cfg.TintAll}):");
            var perLayer = new Dictionary<string, int[]>();
            var coloured = new Dictionary<string, int>();
            foreach (Tinted tinted in s_tint)
            {
                if (tinted.R == null)
                    continue;
                Color game = tinted.Game;
                float max = Mathf.Max(game.r, Mathf.Max(game.g, game.b));
                float min = Mathf.Min(game.r, Mathf.Min(game.g, game.b));
                if (!perLayer.TryGetValue(tinted.Layer, out int[] counts))
                    perLayer[tinted.Layer] = counts = new int[3];
                if (max > 1f)
                {
                    counts[2]++;
                }
                else if (max > 0f && (max - min) / max > s_cfg.WhiteMaxSaturation)
                {
                    counts[1]++;
                    string key = $"{game.r:F2},{game.g:F2},{game.b:F2}";
                    coloured[key] = coloured.TryGetValue(key, out int seen) ? seen + 1 : 1;
                }
                else
                {
                    counts[0]++;
                }
            }
            foreach (KeyValuePair<string, int[]> entry in perLayer)
                sb.Append($"\n  {entry.Key}: white/grey {entry.Value[0]}, coloured {entry.Value[1]}, glowing {entry.Value[2]}");
            var common = new List<KeyValuePair<string, int>>(coloured);
            common.Sort((x, y) => y.Value.CompareTo(x.Value));
            sb.Append("\n  most common coloured: ");
            for (int i = 0; i < Math.Min(5, common.Count); i++)
                sb.Append($"({common[i].Key}) x{common[i].Value}  ");
            EntryPoint.L.LogInfo(sb.ToString());
        }

        // GUIX layer tinting runs when enabled globally or when any fixed layer tint exists;
        // failures are logged at most three times.
        if (s_cfg.TintGuixLayers || (s_cfg.GuixLayerTints != null && s_cfg.GuixLayerTints.Count > 0))
        {
            try
            {
                TintGuixLayers(tintBlend);
            }
            catch (Exception e)
            {
                if (s_guixErr++ < 3)
                    EntryPoint.L.LogWarning("RUNDOWNHOLO guix layer tint: " + e.Message);
            }
        }

        if (s_tint.Count > 0)
        {
            var layerTints = new Dictionary<string, Color>();
            foreach (Tinted tinted in s_tint)
            {
                if (tinted.R == null)
                    continue;
                Color current = tinted.R.color;
                // Same game-colour tracking as the ring tints: a changed colour becomes the new
                // base before tinting.
                if (!tinted.Written || current != tinted.Last)
                {
                    tinted.Game = current;
                    tinted.Written = false;
                }
                Color game = tinted.Game;
                float max = Mathf.Max(game.r, Mathf.Max(game.g, game.b));
                float min = Mathf.Min(game.r, Mathf.Min(game.g, game.b));
                // Black sprites are skipped, since their tint would stay black.
                if (max <= 0f)
                    continue;
                // With TintAll every sprite not brighter than TintAllMaxBrightness is tinted;
                // otherwise only low-saturation ones: (0.9,0.85,0.8) has saturation 0.111 and is
                // tinted at 0.12, while (1,0.5,0.5) at 0.5 is skipped.
                if (s_cfg.TintAll ? max > s_cfg.TintAllMaxBrightness : (max - min) / max > s_cfg.WhiteMaxSaturation)
                    continue;

                RadialDef radial = null;
                // A radial colour needs a U from Rescan and a matching entry with stops; otherwise
                // the layer tint is used, looked up once per layer per frame.
                if (tinted.U >= 0f && s_cfg.RadialTints != null)
                {
                    foreach (KeyValuePair<string, RadialDef> entry in s_cfg.RadialTints)
                    {
                        if (tinted.Layer.EndsWith(entry.Key))
                            radial = entry.Value;
                    }
                }
                Color tint;
                if (radial != null && radial.Colors != null && radial.Colors.Count > 0)
                {
                    tint = SampleStops(radial.Colors, tinted.U);
                }
                else if (!layerTints.TryGetValue(tinted.Layer, out tint))
                {
                    tint = TintFor(tinted.Layer);
                    layerTints[tinted.Layer] = tint;
                }

                // TintMaterial multiplies the material's _Color instead of the sprite colour,
                // keeping the material's original _Color captured at the first write; reading
                // renderer.material gives the renderer its own material instance.
                if (s_cfg.TintMaterial)
                {
                    Color matTint = Color.Lerp(Color.white, new Color(tint.r, tint.g, tint.b, 1f), tintBlend);
                    if (!tinted.MatWritten || matTint != tinted.MatLast)
                    {
                        Material mat = tinted.R.material;
                        if (mat != null)
                        {
                            if (!tinted.MatWritten)
                                tinted.MatOrig = mat.HasProperty("_Color") ? mat.GetColor("_Color") : Color.white;
                            mat.SetColor("_Color", new Color(matTint.r * tinted.MatOrig.r, matTint.g * tinted.MatOrig.g, matTint.b * tinted.MatOrig.b, tinted.MatOrig.a));
                            tinted.MatLast = matTint;
                            tinted.MatWritten = true;
                        }
                    }
                }
                else
                {
                    // The tint is scaled by the game brightness and blended from the game colour:
                    // (0.8,0.8,0.8) with WhiteTint (0.82,0.92,1) ends at (0.656,0.736,0.8).
                    Color want = Color.Lerp(game, new Color(tint.r * max, tint.g * max, tint.b * max, game.a), tintBlend);
                    if (s_cfg.TintUseSpriteColour)
                    {
                        // The GUIX_ElementSprite is looked up once; its useColorFromSpriteRenderer
                        // value is saved in UseSR before switching it on, so ResetAll can put it
                        // back.
                        if (!tinted.ELooked)
                        {
                            tinted.ELooked = true;
                            try
                            {
                                tinted.E = tinted.R.GetComponent<GUIX_ElementSprite>();
                            }
                            catch
                            {
                            }
                        }
                        if (tinted.E != null && !tinted.ESet)
                        {
                            try
                            {
                                tinted.UseSR = tinted.E.useColorFromSpriteRenderer;
                                tinted.E.useColorFromSpriteRenderer = true;
                                tinted.ESet = true;
                            }
                            catch
                            {
                            }
                        }
                    }
                    if (!tinted.Written || want != tinted.Last)
                    {
                        tinted.R.color = want;
                        tinted.Last = tinted.R.color;
                        tinted.Written = true;
                    }
                }
            }
        }
    }

    // ---- Text effects --------------------------------------------------------------------------

    private static Color Stop(float[] c) => new(c[0], c[1], c[2], 1f);

    /// <summary>
    /// Deterministic hash of two integers into [0,1): the same time step and seed give the same
    /// value, so the random effects stay steady within a step and repeat identically.
    /// </summary>
    private static float Hash01(int a, int b)
    {
        uint h = (uint)(a * 374761393 + b * 668265263);
        h = (h ^ (h >> 13)) * 1274126177u;
        // The low 24 bits divided by 2^24 give a value below 1.
        return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777216f;
    }

    // One burst of length time at a random moment in every period of length every; phase runs 0..1 through it.
    private static bool GlitchEvent(float now, float every, float time, int seed, out float phase)
    {
        phase = 0f;
        if (every <= 0f || time <= 0f)
            return false;
        // The period is raised to at least duration + 0.1 s so a burst fits inside it.
        every = Mathf.Max(every, time + 0.1f);
        int period = (int)Mathf.Floor(now / every);
        // With every 10 and time 1, period 3 covers 30–40 s; a hash of 0.5 puts the start at 30 +
        // 0.5 × 9 = 34.5, so at now 35 the phase is 0.5.
        float start = period * every + Hash01(period, seed + 501) * (every - time);
        if (now < start || now >= start + time)
            return false;
        phase = (now - start) / time;
        return true;
    }

    // Replaces letters and digits outside rich-text tags with random characters from chars.
    private static string Scramble(string s, float amount, string chars, int step, int seed)
    {
        if (string.IsNullOrEmpty(s) || amount <= 0f || string.IsNullOrEmpty(chars))
            return s;
        var sb = new StringBuilder(s.Length);
        bool inTag = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Characters from '<' through the matching '>' are copied unchanged, so rich-text tags
            // survive.
            if (c == '<')
                inTag = true;
            // Each letter or digit is swapped with probability amount; the choice depends on step,
            // so it holds steady within one strobe step.
            if (!inTag && char.IsLetterOrDigit(c) && Hash01(step * 131 + i, seed) < amount)
                c = chars[Mathf.Min(chars.Length - 1, (int)(Hash01(step * 17 + i, seed + 3) * chars.Length))];
            if (s[i] == '>')
                inTag = false;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Time is cut into slots of at least 0.02 s and a slot is dropped when its hash is below rate
    /// × time, so rate approximates drops per second: rate 2 with 0.1 s slots drops about 20 % of
    /// them.
    /// </summary>
    private static bool Dropout(float now, float rate, float time, int seed, out int slot)
    {
        time = Mathf.Max(0.02f, time);
        slot = (int)Mathf.Floor(now / time);
        return rate > 0f && Hash01(slot, seed) < rate * time;
    }

    /// <summary>
    /// Finds the target text under the icon, sets or scrambles its content, applies outline and
    /// underlay when they change, then recolours every visible character's vertices with a moving
    /// gradient, glint, pulse, flicker and glitch.
    /// </summary>
    private static void TextFx(Transform icon, TextFxDef fx)
    {
        if (fx == null || !fx.Enabled)
            return;
        bool colours = fx.Colors != null && fx.Colors.Count >= 2;
        // Without two gradient colours and without SetText there is nothing to do.
        if (!colours && string.IsNullOrEmpty(fx.SetText))
            return;

        TMP_Text text = null;
        // "@" targets name fields of the expedition icon; any other Target is the GameObject name
        // of a TMP text under the icon, and the first match is used.
        if (fx.Target != null && fx.Target.StartsWith("@"))
        {
            try
            {
                CM_ExpeditionIcon_New expIcon = icon.GetComponentInChildren<CM_ExpeditionIcon_New>(true);
                if (expIcon != null)
                {
                    switch (fx.Target)
                    {
                        case "@Title":
                            text = expIcon.m_title;
                            break;
                        case "@PublicName":
                            text = expIcon.m_publicName;
                            break;
                        case "@Decrypt":
                            text = expIcon.m_decryptErrorText;
                            break;
                        case "@Heat":
                            text = expIcon.m_artifactHeatText;
                            break;
                        case "@Status":
                            text = expIcon.m_statusText;
                            break;
                    }
                }
            }
            catch
            {
            }
        }
        else
        {
            foreach (TMP_Text candidate in icon.GetComponentsInChildren<TMP_Text>(true))
            {
                if (candidate != null && candidate.gameObject.name == fx.Target)
                {
                    text = candidate;
                    break;
                }
            }
        }
        if (text == null || !text.gameObject.activeInHierarchy)
            return;

        float now = Time.unscaledTime;
        bool glitching = GlitchEvent(now, fx.GlitchEvery, fx.GlitchTime, fx.GlitchSeed, out float glitchPhase);
        int strobe = glitching ? (int)Mathf.Floor(now / Mathf.Max(0.01f, fx.GlitchStrobe)) : 0;
        nint ptr = text.Pointer;

        string newText = null;
        if (glitching && (fx.GlitchScramble > 0f || !string.IsNullOrEmpty(fx.GlitchText)))
        {
            // Add succeeds only on a burst's first frame, which is when the current text is
            // stored, unless SetText supplies the base.
            if (s_glitching.Add(ptr) && string.IsNullOrEmpty(fx.SetText))
                s_baseText[ptr] = text.text;
            string baseText = !string.IsNullOrEmpty(fx.SetText) ? fx.SetText : s_baseText.TryGetValue(ptr, out string stored) ? stored : text.text;
            // GlitchText shows only in the middle of a burst (phase 0.15 to 0.8); the scramble
            // amount falls to zero over the last 20 %, so 0.6 at phase 0.9 becomes 0.3.
            string shown = !string.IsNullOrEmpty(fx.GlitchText) && glitchPhase > 0.15f && glitchPhase < 0.8f ? fx.GlitchText : baseText;
            float amount = fx.GlitchScramble * (glitchPhase > 0.8f ? Mathf.Clamp01((1f - glitchPhase) / 0.2f) : 1f);
            newText = Scramble(shown, amount, fx.GlitchChars, strobe, fx.GlitchSeed);
        }
        else
        {
            // When a burst ends the stored text is put back once; SetText, when given, overrides
            // it.
            if (s_glitching.Remove(ptr) && string.IsNullOrEmpty(fx.SetText) && s_baseText.TryGetValue(ptr, out string restored))
                newText = restored;
            if (!string.IsNullOrEmpty(fx.SetText))
                newText = fx.SetText;
        }
        if (newText != null && text.text != newText)
            text.text = newText;
        if (string.IsNullOrEmpty(text.text))
            return;

        try
        {
            // The outline is written only when it differs by more than 0.001; colour components
            // are quantised to bytes.
            if (fx.OutlineWidth > 0f && Mathf.Abs(text.outlineWidth - fx.OutlineWidth) > 0.001f)
            {
                float[] oc = fx.OutlineColor != null && fx.OutlineColor.Length >= 4 ? fx.OutlineColor : new float[] { 0f, 0f, 0f, 1f };
                text.outlineColor = new Color32((byte)(oc[0] * 255f), (byte)(oc[1] * 255f), (byte)(oc[2] * 255f), (byte)(oc[3] * 255f));
                text.outlineWidth = fx.OutlineWidth;
            }

            // The underlay settings are joined into one string, so the material is touched only
            // when any of them change; fontMaterial is TMP's per-object material instance.
            string underlay = fx.Underlay != null && fx.Underlay.Length >= 4
                ? $"{fx.Underlay[0]},{fx.Underlay[1]},{fx.Underlay[2]},{fx.Underlay[3]},{fx.UnderlaySoftness},{fx.UnderlayDilate}"
                : null;
            if (underlay != null && (!s_underlaid.TryGetValue(ptr, out string applied) || applied != underlay))
            {
                s_underlaid[ptr] = underlay;
                Material mat = text.fontMaterial;
                mat.EnableKeyword("UNDERLAY_ON");
                mat.SetColor("_UnderlayColor", new Color(fx.Underlay[0], fx.Underlay[1], fx.Underlay[2], fx.Underlay[3]));
                mat.SetFloat("_UnderlaySoftness", fx.UnderlaySoftness);
                mat.SetFloat("_UnderlayDilate", fx.UnderlayDilate);
                EntryPoint.L.LogInfo($"RUNDOWNHOLO text fx: outline {text.outlineWidth} underlay on {text.gameObject.name} (shader {mat.shader.name})");
            }

            if (!colours)
                return;

            // The mesh is regenerated each frame so colours and offsets start from the game's
            // fresh geometry and jitter does not accumulate.
            text.ForceMeshUpdate(false, false);
            TMP_TextInfo info = text.textInfo;
            if (info == null || info.characterCount == 0)
                return;

            // Gradient and glint positions use u, the vertex x across the text bounds, from 0 at
            // the left to 1 at the right.
            Bounds bounds = text.textBounds;
            float left = bounds.min.x;
            float width = Mathf.Max(0.0001f, bounds.size.x);
            int stops = fx.Colors.Count;
            float glintEvery = Mathf.Max(0.1f, fx.GlintEvery);
            // Glint phase is time within GlintEvery divided by GlintTime and shows while at most
            // 1; its centre travels from -2×width to 1+2×width: GlintEvery 3, GlintTime 0.6, width
            // 0.12 and 0.3 s into the cycle give phase 0.5 and centre 0.5.
            float glintPhase = now % glintEvery / Mathf.Max(0.05f, fx.GlintTime);
            float glintAt = Mathf.Lerp(-fx.GlintWidth * 2f, 1f + fx.GlintWidth * 2f, glintPhase);
            var chars = info.characterInfo;
            Color glintColor = fx.GlintColor != null && fx.GlintColor.Length >= 3 ? new Color(fx.GlintColor[0], fx.GlintColor[1], fx.GlintColor[2], 1f) : Color.white;
            // Pulse swings brightness between 1 and 1 - Pulse over PulseEvery seconds.
            float bright = fx.Pulse > 0f ? 1f - fx.Pulse * (0.5f + 0.5f * Mathf.Sin(now * Mathf.PI * 2f / Mathf.Max(0.05f, fx.PulseEvery))) : 1f;
            // In a dropped flicker slot the whole text dims by FlickerDim, and with Jitter each
            // character also shifts sideways.
            bool flicker = Dropout(now, fx.Flicker, fx.FlickerTime, fx.FlickerSeed, out int flickerSlot);
            if (flicker)
                bright *= Mathf.Clamp01(fx.FlickerDim);
            bool moved = false;

            for (int ci = 0; ci < info.characterCount; ci++)
            {
                var ch = chars[ci];
                if (!ch.isVisible)
                    continue;
                // Each character is a quad of four vertices from vertexIndex in its material's
                // mesh; vertices 0 and 2 give the width and 0 and 1 the height.
                var mesh = info.meshInfo[ch.materialReferenceIndex];
                var verts = mesh.vertices;
                var cols = mesh.colors32;
                int vi = ch.vertexIndex;

                if (flicker && fx.Jitter > 0f)
                {
                    float charWidth = Mathf.Abs(verts[vi + 2].x - verts[vi].x);
                    float dx = (Hash01(flickerSlot * 31 + ci, fx.FlickerSeed + 7) - 0.5f) * 2f * fx.Jitter * charWidth;
                    for (int k = 0; k < 4; k++)
                    {
                        Vector3 v = verts[vi + k];
                        verts[vi + k] = new Vector3(v.x + dx, v.y, v.z);
                    }
                    moved = true;
                }
                if (glitching && glitchPhase <= 0.8f && (fx.GlitchJitter > 0f || fx.GlitchLift > 0f))
                {
                    float charWidth = Mathf.Abs(verts[vi + 2].x - verts[vi].x);
                    float charHeight = Mathf.Abs(verts[vi + 1].y - verts[vi].y);
                    // Glitch offsets combine a per-character jitter with one shared sideways shift
                    // for the whole text per strobe step, plus a vertical lift.
                    float dx = (Hash01(strobe * 31 + ci, fx.GlitchSeed + 7) - 0.5f) * 2f * fx.GlitchJitter * charWidth
                             + (Hash01(strobe, fx.GlitchSeed + 13) - 0.5f) * 3f * fx.GlitchJitter * charWidth;
                    float dy = (Hash01(strobe * 37 + ci, fx.GlitchSeed + 11) - 0.5f) * 2f * fx.GlitchLift * charHeight;
                    for (int k = 0; k < 4; k++)
                    {
                        Vector3 v = verts[vi + k];
                        verts[vi + k] = new Vector3(v.x + dx, v.y + dy, v.z);
                    }
                    moved = true;
                }

                for (int k = 0; k < 4; k++)
                {
                    float u = (verts[vi + k].x - left) / width;
                    // The gradient scrolls at Speed cycles per second and wraps from the last stop
                    // back to the first: 3 stops, Width 1, Speed 0.25, u 0.5 at now 1 give wave
                    // 0.25 and pos 0.75, so 84 % of the way from stop 0 to stop 1 after
                    // smoothstep.
                    float wave = u * fx.Width - now * fx.Speed;
                    float pos = (wave - Mathf.Floor(wave)) * stops;
                    int index = (int)pos;
                    float f = pos - index;
                    f = f * f * (3f - 2f * f);
                    Color col = Color.Lerp(Stop(fx.Colors[index % stops]), Stop(fx.Colors[(index + 1) % stops]), f);
                    if (glintPhase <= 1f && fx.Glint > 0f)
                    {
                        float g = (u - glintAt) / Mathf.Max(0.01f, fx.GlintWidth);
                        // Gaussian falloff around the glint centre, with Glint as the peak
                        // strength.
                        col = Color.Lerp(col, glintColor, fx.Glint * Mathf.Exp(-g * g));
                    }
                    if (bright < 1f)
                        col = new Color(col.r * bright, col.g * bright, col.b * bright, col.a);
                    if (glitching)
                    {
                        // In the last fifth of a burst the colour flashes toward white by
                        // GlitchFlash and eases back; before that about 35 % of strobe steps go
                        // nearly black, otherwise each character may take a random GlitchColors
                        // entry.
                        if (glitchPhase > 0.8f)
                        {
                            float back = Mathf.Clamp01((glitchPhase - 0.8f) / 0.2f);
                            col = Color.Lerp(Color.Lerp(col, Color.white, Mathf.Clamp01(fx.GlitchFlash)), col, back * back);
                        }
                        else if (Hash01(strobe, fx.GlitchSeed + 19) < 0.35f)
                        {
                            col = new Color(col.r * 0.04f, col.g * 0.04f, col.b * 0.04f, col.a);
                        }
                        else if (fx.GlitchColors != null && fx.GlitchColors.Count > 0)
                        {
                            float[] gc = fx.GlitchColors[Mathf.Min(fx.GlitchColors.Count - 1, (int)(Hash01(strobe * 7 + ci, fx.GlitchSeed + 23) * fx.GlitchColors.Count))];
                            if (gc != null && gc.Length >= 3)
                                col = new Color(gc[0], gc[1], gc[2], col.a);
                        }
                    }
                    Color32 old = cols[vi + k];
                    // Alpha of -1 keeps the mesh alpha; any value from 0 up sets it for every
                    // vertex.
                    byte alpha = fx.Alpha >= 0f ? (byte)(Mathf.Clamp01(fx.Alpha) * 255f) : old.a;
                    cols[vi + k] = new Color32((byte)(Mathf.Clamp01(col.r) * 255f), (byte)(Mathf.Clamp01(col.g) * 255f), (byte)(Mathf.Clamp01(col.b) * 255f), alpha);
                }
            }
            // Only colours are pushed unless some vertex moved, in which case all vertex data is.
            text.UpdateVertexData(moved ? TMP_VertexDataUpdateFlags.All : TMP_VertexDataUpdateFlags.Colors32);
        }
        catch (Exception e)
        {
            if (s_fxLogged++ < 3)
                EntryPoint.L.LogWarning("RUNDOWNHOLO text fx: " + e.Message);
        }
    }

    // ---- Hadal copy ----------------------------------------------------------------------------

    private static string HadalKey(HadalDef hd)
    {
        // Serialises the settings that BuildHadal bakes into the copy; if serialisation throws, a
        // fresh GUID makes the key differ every time.
        if (hd == null)
            return "";
        try
        {
            return JsonSerializer.Serialize(new { hd.Enabled, hd.Tint, hd.LayerTints, hd.RadialTints, hd.Icon, hd.TextReplace, hd.NameText, hd.NameColor, hd.IconBoxColor });
        }
        catch
        {
            return Guid.NewGuid().ToString();
        }
    }

    private static void DestroyHadal()
    {
        // Destroy takes effect at the end of the frame; clearing s_hFailed allows a new build
        // attempt.
        if (s_hHolder != null)
            UnityEngine.Object.Destroy(s_hHolder);
        s_hHolder = null;
        s_hLayers.Clear();
        s_hSprites.Clear();
        s_hIcon = null;
        s_hFailed = false;
    }

    // Removes behaviours (except text), colliders and animators from a copy.
    private static void Strip(GameObject go)
    {
        // DestroyImmediate removes the copied components at once; TMP text and its submeshes are
        // kept so copied labels still render.
        foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (b == null || b.TryCast<TMP_Text>() != null || b.TryCast<TMP_SubMesh>() != null || b.TryCast<TMP_SubMeshUI>() != null)
                continue;
            UnityEngine.Object.DestroyImmediate(b);
        }
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
        {
            if (c != null)
                UnityEngine.Object.DestroyImmediate(c);
        }
        foreach (Animator a in go.GetComponentsInChildren<Animator>(true))
        {
            if (a != null)
                UnityEngine.Object.DestroyImmediate(a);
        }
    }

    /// <summary>
    /// Same selection rule as TintFor, using the Hadal settings and falling back to Hadal Tint.
    /// </summary>
    private static Color HTint(HadalDef hd, string layer)
    {
        if (hd.LayerTints != null)
        {
            foreach (KeyValuePair<string, float[]> tint in hd.LayerTints)
            {
                if (layer.EndsWith(tint.Key) && tint.Value != null && tint.Value.Length >= 3)
                    return new Color(tint.Value[0], tint.Value[1], tint.Value[2]);
            }
        }
        if (hd.Tint == null || hd.Tint.Length < 3)
            return Color.white;
        return new Color(hd.Tint[0], hd.Tint[1], hd.Tint[2]);
    }

    /// <summary>
    /// The holder is a sibling of the root; mirroring the root's local pose makes holder-local
    /// space equal root-local space, so base poses and s_pivotLocal carry over.
    /// </summary>
    private static void SyncHolder(Transform h)
    {
        if (h.localPosition != s_root.localPosition)
            h.localPosition = s_root.localPosition;
        if (h.localRotation != s_root.localRotation)
            h.localRotation = s_root.localRotation;
        if (h.localScale != s_root.localScale)
            h.localScale = s_root.localScale;
    }

    /// <summary>
    /// Copies each managed layer at its base pose without icon children, strips the copies, hides
    /// configured paths, recolours every sprite to alpha 0 for HadalTick to fade in, and optionally
    /// copies the first pinned icon; the holder stays inactive while building.
    /// </summary>
    private static void BuildHadal()
    {
        HadalDef hd = s_cfg.Hadal;
        var holder = new GameObject("Rundown_Hadal");
        holder.SetActive(false);
        holder.layer = s_root.gameObject.layer;
        holder.transform.SetParent(s_root.parent, false);
        SyncHolder(holder.transform);
        s_hLayers.Clear();
        s_hSprites.Clear();
        s_hIcon = null;
        int recoloured = 0;

        foreach (LayerInfo layer in s_layers)
        {
            if (layer.M.T == null)
                continue;
            GameObject copy = UnityEngine.Object.Instantiate(layer.M.T.gameObject, holder.transform, false);
            copy.name = layer.M.T.name;
            Transform t = copy.transform;
            t.localPosition = layer.M.BasePos;
            t.localRotation = layer.M.BaseRot;
            t.localScale = layer.M.BaseScale;
            // Children are walked backwards because DestroyImmediate removes them and shifts later
            // indices.
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                Transform child = t.GetChild(i);
                if (child.GetComponentInChildren<CM_ExpeditionIcon_New>(true) != null)
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            Strip(copy);
            var info = new LayerInfo { M = new Managed { T = t }, Spins = layer.Spins, SpinCenter = layer.SpinCenter };
            info.M.Capture();
            s_hLayers.Add(info);
        }

        // Hide paths are applied once at build time; unlike the live map, they are not re-enforced
        // each frame.
        foreach (string path in s_cfg.Hide)
        {
            var found = new List<Transform>();
            FindPath(holder.transform, path.Split('/'), 0, found);
            foreach (Transform t in found)
            {
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
                {
                    if (r != null)
                        r.enabled = false;
                }
            }
        }

        foreach (LayerInfo layer in s_hLayers)
        {
            Transform t = layer.M.T;
            string layerName = t.name;
            RadialDef radial = null;
            if (hd.RadialTints != null)
            {
                foreach (KeyValuePair<string, RadialDef> entry in hd.RadialTints)
                {
                    if (layerName.EndsWith(entry.Key))
                        radial = entry.Value;
                }
            }
            // A matching radial entry without stops counts as no radial entry.
            if (radial != null && (radial.Colors == null || radial.Colors.Count == 0))
                radial = null;

            Transform hole = FindPrefix(t, "Rundown_Center_Hole", 3);
            Vector3 center = hole != null ? t.InverseTransformPoint(hole.position) : Vector3.zero;
            var sprites = new List<SpriteRenderer>();
            var distances = new List<float>();
            float farthest = 0f;
            foreach (SpriteRenderer sr in t.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sr == null)
                    continue;
                Vector3 d = t.InverseTransformPoint(sr.transform.position) - center;
                d.z = 0f;
                sprites.Add(sr);
                distances.Add(d.magnitude);
                farthest = Mathf.Max(farthest, d.magnitude);
            }
            float max = radial != null && radial.Max > 0f ? radial.Max : Mathf.Max(0.001f, farthest);
            Color layerTint = HTint(hd, layerName);
            for (int i = 0; i < sprites.Count; i++)
            {
                SpriteRenderer sr = sprites[i];
                Color game = sr.color;
                float brightness = Mathf.Max(game.r, Mathf.Max(game.g, game.b));
                // The copy's colour is the tint times the game brightness with the game alpha; the
                // sprite starts fully transparent.
                Color tint = radial != null ? SampleStops(radial.Colors, Mathf.Clamp01(distances[i] / max)) : layerTint;
                var col = new Color(tint.r * brightness, tint.g * brightness, tint.b * brightness, game.a);
                s_hSprites.Add(new HSprite { R = sr, Col = col });
                sr.color = new Color(col.r, col.g, col.b, 0f);
                recoloured++;
            }
        }

        var texts = new StringBuilder();
        // Needs Icon enabled and at least one pinned icon; the first pinned icon is copied.
        if (hd.Icon && s_pinned.Count > 0 && s_pinned[0].T != null)
        {
            Pinned source = s_pinned[0];
            GameObject iconCopy = UnityEngine.Object.Instantiate(source.T.gameObject, holder.transform, false);
            iconCopy.name = "Hadal_Icon";
            Strip(iconCopy);
            s_hIcon = iconCopy.transform;
            // Takes z from the source's fixed pose when captured, otherwise 0.
            s_hIconZ = source.Fixed ? source.FixPos.z : 0f;

            foreach (TMP_Text tmp in iconCopy.GetComponentsInChildren<TMP_Text>(true))
            {
                if (tmp == null)
                    continue;
                string before = tmp.text ?? "";
                string after = before;
                if (hd.TextReplace != null)
                {
                    // Replacements run in dictionary order on the running result, so later ones
                    // see the output of earlier ones.
                    foreach (KeyValuePair<string, string> replace in hd.TextReplace)
                    {
                        if (!string.IsNullOrEmpty(replace.Key))
                            after = after.Replace(replace.Key, replace.Value ?? "");
                    }
                }
                if (after != before)
                    tmp.text = after;
                // Any copied text that contains NameText after replacement takes NameColor,
                // keeping its alpha.
                if (hd.NameColor != null && hd.NameColor.Length >= 3 && !string.IsNullOrEmpty(hd.NameText) && after.Contains(hd.NameText))
                    tmp.color = new Color(hd.NameColor[0], hd.NameColor[1], hd.NameColor[2], tmp.color.a);
                texts.Append($" [{tmp.gameObject.name}: '{before.Replace("\n", "/")}' -> '{after.Replace("\n", "/")}']");
            }

            foreach (SpriteRenderer sr in iconCopy.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sr == null)
                    continue;
                Color col = sr.color;
                if (hd.IconBoxColor != null && hd.IconBoxColor.Length >= 3 && sr.gameObject.name.StartsWith("StretchLine"))
                    col = new Color(hd.IconBoxColor[0], hd.IconBoxColor[1], hd.IconBoxColor[2], col.a);
                s_hSprites.Add(new HSprite { R = sr, Col = col });
                sr.color = new Color(col.r, col.g, col.b, 0f);
            }
        }

        holder.SetActive(true);
        s_hHolder = holder;
        s_hBorn = Time.unscaledTime;
        s_hFaded = false;
        EntryPoint.L.LogInfo($"RUNDOWNHOLO hadal built: {s_hLayers.Count} layers, {recoloured} line sprites recoloured, icon {(s_hIcon != null ? "yes" : "no")}{texts}");
    }

    /// <summary>
    /// Removes the copy when disabled, hides it while the map is still, builds it once, then each
    /// frame applies the Hadal's own lean, tip, scale, offset and direction with the main spin
    /// speeds and no blend-in.
    /// </summary>
    private static void HadalTick(float dt, bool move)
    {
        HadalDef hd = s_cfg.Hadal;
        if (hd == null || !hd.Enabled)
        {
            if (s_hHolder != null)
                DestroyHadal();
            return;
        }
        if (!move)
        {
            if (s_hHolder != null && s_hHolder.activeSelf)
                s_hHolder.SetActive(false);
            return;
        }

        if (s_hHolder == null)
        {
            // After a failed build no retry happens until DestroyHadal runs, such as on a Hadal
            // settings change or a Restore.
            if (s_hFailed)
                return;
            try
            {
                BuildHadal();
            }
            catch (Exception e)
            {
                s_hFailed = true;
                EntryPoint.L.LogWarning("RUNDOWNHOLO hadal build failed: " + e?.ToString());
            }
            if (s_hHolder == null)
                return;
        }
        // Showing the holder again restarts the fade-in.
        if (!s_hHolder.activeSelf)
        {
            s_hHolder.SetActive(true);
            s_hBorn = Time.unscaledTime;
            s_hFaded = false;
        }

        Transform holder = s_hHolder.transform;
        SyncHolder(holder);
        Camera cam = Camera.main;
        Vector3 camForward = Vector3.forward;
        Vector3 camRight = Vector3.right;
        if (cam != null)
        {
            camForward = s_root.InverseTransformDirection(cam.transform.forward);
            camRight = s_root.InverseTransformDirection(cam.transform.right);
        }
        Quaternion tilt = Quaternion.AngleAxis(hd.Lean, camForward) * Quaternion.AngleAxis(hd.Tip, camRight);
        float scale = hd.Scale <= 0f ? 1f : hd.Scale;
        var offset = new Vector3(hd.OffsetX, hd.OffsetY, 0f);

        int spinIndex = 0;
        foreach (LayerInfo layer in s_hLayers)
        {
            if (layer.M.T == null)
                continue;
            Quaternion spin = Quaternion.identity;
            if (layer.Spins)
            {
                // Spin speeds come from the main config; only the sign comes from the Hadal's
                // Direction.
                float speed = (s_cfg.SpinTop + spinIndex * s_cfg.SpinStep) * s_cfg.SpinScale * (hd.Direction < 0 ? -1f : 1f);
                spinIndex++;
                layer.Angle = (layer.Angle + speed * dt) % 360f;
                spin = Quaternion.AngleAxis(layer.Angle, Vector3.forward);
            }
            // No SyncInverse here, since the copies are not driven by anything else.
            layer.M.WriteT(tilt, spin, scale, offset, s_pivotLocal, layer.SpinCenter);
        }

        if (s_hIcon != null)
        {
            // The icon sits at the Hadal offset plus IconAt in holder space: defaults give
            // (-800+210, -230) = (-590, -230).
            s_hIcon.position = holder.TransformPoint(new Vector3(hd.OffsetX + hd.IconAtX, hd.OffsetY + hd.IconAtY, s_hIconZ));
            Quaternion rot = hd.IconRot != null && hd.IconRot.Length >= 3 ? Quaternion.Euler(hd.IconRot[0], hd.IconRot[1], hd.IconRot[2]) : Quaternion.identity;
            s_hIcon.rotation = holder.rotation * rot;
            TextFx(s_hIcon, hd.TextFx);
        }

        if (!s_hFaded)
        {
            // Smoothstep over FadeIn seconds; once full alpha is reached the sprite colours are
            // left alone.
            float fade = hd.FadeIn <= 0f ? 1f : Mathf.Clamp01((Time.unscaledTime - s_hBorn) / hd.FadeIn);
            fade = fade * fade * (3f - 2f * fade);
            foreach (HSprite sprite in s_hSprites)
            {
                if (sprite.R != null)
                    sprite.R.color = new Color(sprite.Col.r, sprite.Col.g, sprite.Col.b, sprite.Col.a * fade);
            }
            if (fade >= 1f)
                s_hFaded = true;
        }
    }

    // ---- Restore -------------------------------------------------------------------------------

    private static void ResetAll()
    {
        // Puts back, in order, layer poses, icon poses, hidden renderers, sprite colours, material
        // colours, the GUIX sprite flag and GUIX layer colours; lists other than s_guixLayers are
        // left for Forget.
        DestroyHadal();
        foreach (LayerInfo layer in s_layers)
        {
            if (layer.M.T != null)
            {
                // SyncInverse first, so a change by the game since the last write becomes the
                // restored pose instead of being overwritten by a stale base.
                layer.M.SyncInverse();
                layer.M.Reset();
            }
        }
        foreach (Pinned pin in s_pinned)
            pin.Reset();
        foreach (Renderer r in s_hidden)
        {
            if (r != null)
                r.enabled = true;
        }
        foreach (Tinted tinted in s_tint)
        {
            if (tinted.R != null && tinted.Written)
            {
                tinted.R.color = tinted.Game;
                tinted.Written = false;
            }
        }
        foreach (Tinted tinted in s_tint)
        {
            if (tinted.R != null && tinted.MatWritten)
            {
                try
                {
                    tinted.R.material.SetColor("_Color", tinted.MatOrig);
                }
                catch
                {
                }
                tinted.MatWritten = false;
            }
        }
        foreach (Tinted tinted in s_tint)
        {
            if (tinted.E != null && tinted.ESet)
            {
                try
                {
                    tinted.E.useColorFromSpriteRenderer = tinted.UseSR;
                }
                catch
                {
                }
                tinted.ESet = false;
            }
        }
        foreach (GuixLayerTint layer in s_guixLayers)
        {
            if (layer.L != null && layer.Written)
            {
                try
                {
                    layer.L.SetColor(layer.Game);
                }
                catch
                {
                }
                layer.Written = false;
            }
        }
        s_guixLayers.Clear();
    }

    /// <summary>
    /// Builds the GUIX layer list once, then colours each layer: a GuixLayerTints entry gives a
    /// fixed colour with optional pulse, cycle, flicker and glitch; otherwise TintFor when
    /// TintGuixLayers is set; otherwise the game colour is handed back once.
    /// </summary>
    private static void TintGuixLayers(float tintBlend)
    {
        if (s_guixLayers.Count == 0)
        {
            foreach (LayerInfo layer in s_layers)
            {
                if (layer.M.T == null)
                    continue;
                GUIX_Layer guix = null;
                try
                {
                    guix = layer.M.T.GetComponent<GUIX_Layer>();
                }
                catch
                {
                }
                if (guix != null)
                    s_guixLayers.Add(new GuixLayerTint { L = guix, Name = layer.M.T.name });
            }
        }

        foreach (GuixLayerTint layer in s_guixLayers)
        {
            if (layer.L == null)
                continue;
            Color current = layer.L.Color;
            // A colour that differs from the last write means the game set it, so it becomes the
            // new game colour.
            if (!layer.Written || current != layer.Last)
            {
                layer.Game = current;
                layer.Written = false;
            }
            Color game = layer.Game;
            float max = Mathf.Max(game.r, Mathf.Max(game.g, game.b));
            // A black game colour counts as full brightness, so the tint still shows.
            if (max <= 0f)
                max = 1f;

            Color tint;
            bool own = false;
            float[] fixedTint = null;
            if (s_cfg.GuixLayerTints != null)
            {
                foreach (KeyValuePair<string, float[]> entry in s_cfg.GuixLayerTints)
                {
                    if (layer.Name.EndsWith(entry.Key) && entry.Value != null && entry.Value.Length >= 3)
                    {
                        fixedTint = entry.Value;
                        break;
                    }
                }
            }
            if (fixedTint != null)
            {
                tint = new Color(fixedTint[0], fixedTint[1], fixedTint[2]);
                own = true;
            }
            else if (s_cfg.TintGuixLayers)
            {
                tint = TintFor(layer.Name);
            }
            else
            {
                if (!layer.Written)
                    continue;
                layer.L.SetColor(layer.Game);
                layer.Last = layer.L.Color;
                layer.Written = false;
                continue;
            }

            float bright = 1f;
            if (own && s_cfg.GuixLayerPulse != null)
            {
                foreach (KeyValuePair<string, float[]> entry in s_cfg.GuixLayerPulse)
                {
                    if (layer.Name.EndsWith(entry.Key) && entry.Value != null && entry.Value.Length >= 2)
                    {
                        // Pulse values are depth and period: depth 0.4 swings brightness between 1
                        // and 0.6.
                        bright = 1f - Mathf.Clamp01(entry.Value[0]) * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / Mathf.Max(0.05f, entry.Value[1])));
                        break;
                    }
                }
            }
            if (own && s_cfg.GuixLayerCycle != null)
            {
                foreach (KeyValuePair<string, float[]> entry in s_cfg.GuixLayerCycle)
                {
                    if (layer.Name.EndsWith(entry.Key) && entry.Value != null && entry.Value.Length >= 7)
                    {
                        // Cycle values are two RGB colours and a period; the tint swings between
                        // them sinusoidally.
                        float t = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / Mathf.Max(0.05f, entry.Value[6]));
                        tint = Color.Lerp(new Color(entry.Value[0], entry.Value[1], entry.Value[2]), new Color(entry.Value[3], entry.Value[4], entry.Value[5]), t);
                        break;
                    }
                }
            }
            if (own && s_cfg.GuixLayerFlicker != null)
            {
                foreach (KeyValuePair<string, float[]> entry in s_cfg.GuixLayerFlicker)
                {
                    if (layer.Name.EndsWith(entry.Key) && entry.Value != null && entry.Value.Length >= 3)
                    {
                        // Flicker values are rate, slot length, dim factor and an optional seed
                        // (default 1).
                        int seed = entry.Value.Length >= 4 ? (int)entry.Value[3] : 1;
                        if (Dropout(Time.unscaledTime, entry.Value[0], entry.Value[1], seed, out _))
                            bright *= Mathf.Clamp01(entry.Value[2]);
                        break;
                    }
                }
            }
            if (own && s_cfg.GuixLayerGlitch != null)
            {
                foreach (KeyValuePair<string, float[]> entry in s_cfg.GuixLayerGlitch)
                {
                    if (!layer.Name.EndsWith(entry.Key) || entry.Value == null || entry.Value.Length < 7)
                        continue;
                    float[] g = entry.Value;
                    int seed = (int)g[2];
                    // Glitch values are period, duration, seed, step length and an RGB colour;
                    // only the first matching key is tried, and no active burst leaves the colour
                    // unchanged.
                    if (!GlitchEvent(Time.unscaledTime, g[0], g[1], seed, out float phase))
                        break;
                    int step = (int)Mathf.Floor(Time.unscaledTime / Mathf.Max(0.01f, g[3]));
                    if (phase > 0.8f)
                    {
                        float back = Mathf.Clamp01((phase - 0.8f) / 0.2f);
                        tint = Color.Lerp(Color.white, tint, back * back);
                        bright *= Mathf.Lerp(1.6f, 1f, back);
                        break;
                    }
                    if (Hash01(step, seed + 19) < 0.35f)
                    {
                        bright *= 0.03f;
                        break;
                    }
                    tint = new Color(g[4], g[5], g[6]);
                    bright *= 1.3f;
                    break;
                }
            }

            // Final colour is tint × game brightness × the modulation factor, which can exceed 1
            // during glitches, blended from the game colour by tintBlend.
            Color want = Color.Lerp(game, new Color(tint.r * max * bright, tint.g * max * bright, tint.b * max * bright, game.a), tintBlend);
            if (!layer.Written || want != layer.Last)
            {
                layer.L.SetColor(want);
                layer.Last = layer.L.Color;
                layer.Written = true;
            }
        }
    }

    private static void Restore()
    {
        // Forget resets s_seenAt, so Setup waits WaitSeconds again the next time the page shows.
        ResetAll();
        Forget();
        EntryPoint.L.LogInfo("RUNDOWNHOLO restored (tint colours come back when the page redraws)");
    }

    // ---- Types ---------------------------------------------------------------------------------

    private class Config
    {
        /// <summary>
        /// Missing properties in the file keep these defaults; the instance used before any file is
        /// read sets Enabled false instead.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Seconds between first seeing the rundown root and capturing it.
        /// </summary>
        public float WaitSeconds { get; set; } = 3f;
        /// <summary>
        /// Enables the setup, selection, tint-statistics and ring-chain logs.
        /// </summary>
        public bool Dump { get; set; } = true;
        public bool MoveAfterIntroOnly { get; set; } = true;
        /// <summary>
        /// Seconds for the movement and tint smoothstep fade-in; zero or less applies at once.
        /// </summary>
        public float BlendIn { get; set; } = 1.5f;

        // The whole map.
        public float OffsetX { get; set; }
        public float OffsetY { get; set; }
        /// <summary>
        /// Scale about the pivot; zero or less counts as 1.
        /// </summary>
        public float Scale { get; set; } = 1f;
        public float Lean { get; set; }                  // about the camera's forward axis
        public float Tip { get; set; }                   // about the camera's right axis
        public int Direction { get; set; } = 1;          // negative reverses every spin
        public float SpinTop { get; set; }
        public float SpinStep { get; set; }              // added per further spinning layer
        /// <summary>
        /// Multiplies every spin speed, including those of the Hadal copy.
        /// </summary>
        public float SpinScale { get; set; } = 1f;

        // The expedition icons.
        public bool IconUpright { get; set; } = true;
        public float IconOffsetX { get; set; }
        public float IconOffsetY { get; set; }
        public bool IconUseAt { get; set; }              // place by IconAtX/IconAtY instead of the offset
        public float IconAtX { get; set; }
        public float IconAtY { get; set; }
        /// <summary>
        /// Root-local Euler angles pinned icons turn to; fewer than three values means no rotation.
        /// </summary>
        public float[] IconRot { get; set; } = new float[3];
        /// <summary>
        /// Per-expedition [x, y] keyed by the expedition index as a string; used when IconUseAt is
        /// set.
        /// </summary>
        public Dictionary<string, float[]> IconAtExp { get; set; } = new();
        public float[] IconBoxColor { get; set; }
        public Dictionary<string, float[]> IconBoxColorExp { get; set; } = new();
        /// <summary>
        /// Per-expedition glitch: period, duration, seed, step length, x amplitude, y amplitude.
        /// </summary>
        public Dictionary<string, float[]> IconGlitchExp { get; set; } = new();

        // Hiding and tinting.
        public List<string> Hide { get; set; } = new();
        public bool TintWhites { get; set; }
        public bool TintAll { get; set; }
        /// <summary>
        /// With TintAll, sprites brighter than this keep their colour.
        /// </summary>
        public float TintAllMaxBrightness { get; set; } = 1f;
        /// <summary>
        /// Highest (max-min)/max saturation still treated as white when TintAll is off.
        /// </summary>
        public float WhiteMaxSaturation { get; set; } = 0.12f;
        public float[] WhiteTint { get; set; } = { 0.82f, 0.92f, 1f };
        public bool TintMaterial { get; set; }
        public bool TintUseSpriteColour { get; set; }
        public bool TintGuixLayers { get; set; }
        public Dictionary<string, float[]> LayerTints { get; set; } = new();
        public Dictionary<string, RadialDef> RadialTints { get; set; } = new();
        /// <summary>
        /// Keys in these GuixLayer dictionaries match as suffixes of the layer name.
        /// </summary>
        public Dictionary<string, float[]> GuixLayerTints { get; set; } = new();
        public Dictionary<string, float[]> GuixLayerPulse { get; set; } = new();
        public Dictionary<string, float[]> GuixLayerCycle { get; set; } = new();
        public Dictionary<string, float[]> GuixLayerFlicker { get; set; } = new();
        public Dictionary<string, float[]> GuixLayerGlitch { get; set; } = new();

        // Icon text effects.
        public TextFxDef TextFx { get; set; } = new();
        /// <summary>
        /// Effect lists keyed by expedition index as a string; a list replaces TextFx for that
        /// icon.
        /// </summary>
        public Dictionary<string, List<TextFxDef>> TextFxExp { get; set; } = new();

        public HadalDef Hadal { get; set; } = new();
        /// <summary>
        /// Keyed by rundown key, by the part after its last "_"-separated match, or "*" as
        /// fallback.
        /// </summary>
        public Dictionary<string, SelectorDef> Selectors { get; set; } = new();
    }

    private class SelectorDef
    {
        /// <summary>
        /// Null properties leave the game's own value alone.
        /// </summary>
        public bool? Show { get; set; }                  // false hides the ring for that rundown
        public float[] Pos { get; set; }
        public float? Scale { get; set; }
        public string Name { get; set; }
        public float[] NamePos { get; set; }
        public float[] Tint { get; set; }
        public bool? Flat { get; set; }                  // true levels the ring, false restores the game's rotation
        public bool? Used { get; set; }                  // defaults to following Show
        public float? NameScale { get; set; }            // multiplies the name text's own scale
        public float[] NameRot { get; set; }             // local euler of the name text
    }

    private class HadalDef
    {
        /// <summary>
        /// Off by default; the remaining defaults place the copy to one side with its own lean, tip
        /// and reversed spin.
        /// </summary>
        public bool Enabled { get; set; }
        public float OffsetX { get; set; } = -800f;
        public float OffsetY { get; set; }
        public float Scale { get; set; } = 1f;
        public float Lean { get; set; } = -18f;
        public float Tip { get; set; } = 10f;
        public int Direction { get; set; } = -1;
        public float FadeIn { get; set; } = 1.5f;
        public float[] Tint { get; set; } = { 1f, 0.6f, 0.4f };
        public Dictionary<string, float[]> LayerTints { get; set; } = new();
        public Dictionary<string, RadialDef> RadialTints { get; set; } = new();
        public bool Icon { get; set; } = true;
        public Dictionary<string, string> TextReplace { get; set; } = new();
        /// <summary>
        /// Copied icon texts containing this string after TextReplace take NameColor.
        /// </summary>
        public string NameText { get; set; } = "APPLE";
        public float[] NameColor { get; set; }
        public float[] IconBoxColor { get; set; }
        public float IconAtX { get; set; } = 210f;
        public float IconAtY { get; set; } = -230f;
        public float[] IconRot { get; set; } = new float[3];
        public TextFxDef TextFx { get; set; } = new();
    }

    private class RadialDef
    {
        // Stops from the centre hole outwards.
        public List<float[]> Colors { get; set; } = new();
        // Distance of the last stop; 0 = the farthest sprite of the layer.
        public float Max { get; set; }
    }

    private class TextFxDef
    {
        public bool Enabled { get; set; }
        public string Target { get; set; } = "Icon Text";
        public string SetText { get; set; }

        // Gradient cycling along the text: Speed in cycles/second, Width in cycles across the text.
        public List<float[]> Colors { get; set; } = new();
        public float Speed { get; set; } = 0.25f;
        public float Width { get; set; } = 1f;
        public float Glint { get; set; } = 0.7f;
        public float GlintEvery { get; set; } = 3f;
        public float GlintTime { get; set; } = 0.6f;
        public float GlintWidth { get; set; } = 0.12f;
        public float[] GlintColor { get; set; }

        public float OutlineWidth { get; set; }
        public float[] OutlineColor { get; set; } = { 0.02f, 0.05f, 0.12f, 1f };
        public float[] Underlay { get; set; }
        public float UnderlaySoftness { get; set; } = 0.6f;
        public float UnderlayDilate { get; set; } = 0.4f;

        public float Pulse { get; set; }
        public float PulseEvery { get; set; } = 1.2f;
        /// <summary>
        /// Negative keeps each vertex's alpha; 0 to 1 replaces it.
        /// </summary>
        public float Alpha { get; set; } = -1f;

        /// <summary>
        /// Roughly dropped slots per second; 0 disables flicker.
        /// </summary>
        public float Flicker { get; set; }
        public float FlickerTime { get; set; } = 0.1f;
        public float FlickerDim { get; set; } = 0.3f;
        public int FlickerSeed { get; set; } = 1;
        public float Jitter { get; set; }

        // Glitch bursts: at a random moment every GlitchEvery seconds, for GlitchTime seconds.
        public float GlitchEvery { get; set; }
        public float GlitchTime { get; set; } = 1f;
        public float GlitchScramble { get; set; }
        public string GlitchText { get; set; }
        public string GlitchChars { get; set; } = "#%&@$/\\|_=+*!?";
        /// <summary>
        /// Seconds per random step during a burst for scramble, jitter and colour choice.
        /// </summary>
        public float GlitchStrobe { get; set; } = 0.045f;
        public float GlitchFlash { get; set; } = 1f;
        public int GlitchSeed { get; set; } = 1;
        public float GlitchJitter { get; set; }
        public float GlitchLift { get; set; }
        public List<float[]> GlitchColors { get; set; }
    }

    // A transform we write; moves by the game are folded back into its base pose.
    private class Managed
    {
        /// <summary>
        /// Base* is the pose without any of this class's transform; Last* is what was last written;
        /// Tilt, Spin, K, Off, Piv and LastC are the last WriteT inputs, kept so SyncInverse can
        /// undo them.
        /// </summary>
        public Transform T;
        public Vector3 BasePos;
        public Vector3 LastPos;
        public Vector3 BaseScale;
        public Vector3 LastScale;
        public Quaternion BaseRot;
        public Quaternion LastRot;
        public bool Written;
        public Vector3 Off;
        public Vector3 Piv;
        public Vector3 LastC;
        public Quaternion Tilt = Quaternion.identity;
        public Quaternion Spin = Quaternion.identity;
        public float K = 1f;

        public void Capture()
        {
            // Takes the current pose as base and marks nothing written, so SyncInverse will not
            // run until the next write.
            BasePos = T.localPosition;
            BaseRot = T.localRotation;
            BaseScale = T.localScale;
            Written = false;
        }

        public void Write(Vector3 p, Quaternion r, Vector3 s)
        {
            T.localPosition = p;
            T.localRotation = r;
            T.localScale = s;
            // Values are read back so the comparison in SyncInverse matches what the transform
            // actually stores.
            LastPos = T.localPosition;
            LastRot = T.localRotation;
            LastScale = T.localScale;
            Written = true;
        }

        // True when the game changed the transform since our last write; the new base is either the game's
        // value as is or that value with our last transform undone, whichever lies nearer the old base.
        public bool SyncInverse()
        {
            // Tolerances ignore float noise from read-back; only a real change by the game passes.
            if (!Written)
                return false;
            Vector3 pos = T.localPosition;
            Quaternion rot = T.localRotation;
            Vector3 scale = T.localScale;
            if ((pos - LastPos).sqrMagnitude < 1e-08f && Quaternion.Angle(rot, LastRot) < 0.01f && (scale - LastScale).sqrMagnitude < 1e-10f)
                return false;

            Quaternion untilt = Quaternion.Inverse(Tilt);
            // A zero scale is treated as 1 to avoid dividing by zero.
            float k = K == 0f ? 1f : K;
            Quaternion invRot = untilt * rot * Quaternion.Inverse(Spin);
            Vector3 invScale = scale / k;
            // Reverses WriteT: removes offset, tilt and scale about the pivot, then the
            // spin-centre shift, to recover the base the game's value implies.
            Vector3 invPos = Piv + untilt * (pos - Piv - Off) / k - invRot * Vector3.Scale(invScale, LastC - Spin * LastC);
            // Each part is chosen separately: if the game wrote back its old absolute pose, that
            // lies nearer the old base; if it nudged the written pose, the inverted value does.
            bool absPos = (pos - BasePos).sqrMagnitude < (invPos - BasePos).sqrMagnitude;
            bool absRot = Quaternion.Angle(rot, BaseRot) < Quaternion.Angle(invRot, BaseRot);
            bool absScale = (scale - BaseScale).sqrMagnitude < (invScale - BaseScale).sqrMagnitude;
            if (absPos | absRot)
                s_absWrites++;
            BaseRot = absRot ? rot : invRot;
            BaseScale = absScale ? scale : invScale;
            BasePos = absPos ? pos : invPos;
            return true;
        }

        public void WriteT(Quaternion tilt, Quaternion spin, float k, Vector3 off, Vector3 piv, Vector3 c)
        {
            Tilt = tilt;
            Spin = spin;
            K = k;
            Off = off;
            Piv = piv;
            LastC = c;
            // Shifts the base so local point c stays put under spin: with c (100,0,0), a 180°
            // spin, identity rotation and unit scale, c - spin×c is (200,0,0), so the layer moves
            // 200 and spins about c.
            Vector3 spun = BasePos + BaseRot * Vector3.Scale(BaseScale, c - spin * c);
            // The result is scaled by k and tilted about the pivot, then offset; spin acts in the
            // layer's own space and tilt in its parent's.
            Write(piv + off + tilt * ((spun - piv) * k), tilt * BaseRot * spin, BaseScale * k);
        }

        public void Reset()
        {
            // Written is cleared even when the transform is gone.
            if (T != null)
            {
                T.localPosition = BasePos;
                T.localRotation = BaseRot;
                T.localScale = BaseScale;
            }
            Written = false;
        }
    }

    private class LayerInfo
    {
        public Managed M;
        public bool Spins;
        /// <summary>
        /// Accumulated spin in degrees, kept between frames.
        /// </summary>
        public float Angle;
        public Vector3 AxisRoot;
        public Vector3 CenterRoot;
        /// <summary>
        /// Layer-local centre hole with z zeroed, the point each spin turns about.
        /// </summary>
        public Vector3 SpinCenter;
        /// <summary>
        /// Count of icon children found by the last Rescan, used in the setup dump.
        /// </summary>
        public int Icons;
    }

    private class Tinted
    {
        public SpriteRenderer R;
        public Color Game;
        public Color Last;
        public bool Written;
        public string Layer;
        public bool MatWritten;
        public Color MatLast;
        public Color MatOrig;
        public GUIX_ElementSprite E;
        public bool ELooked;
        public bool UseSR;
        public bool ESet;
        /// <summary>
        /// Radius coordinate for radial tints, 0 at the centre and 1 at the edge; -1 until Rescan
        /// computes one.
        /// </summary>
        public float U = -1f;
    }

    private class Pinned
    {
        public Transform T;
        public LayerInfo L;
        /// <summary>
        /// Game's local pose at the first fix, restored by Reset.
        /// </summary>
        public Vector3 GamePos;
        public Vector3 LastPos;
        public Quaternion GameRot;
        public Quaternion LastRot;
        public bool Written;
        public bool Fixed;
        /// <summary>
        /// Root-local pose the icon has in the still map, from which it blends toward its target.
        /// </summary>
        public Vector3 FixPos;
        public Quaternion FixRot;
        /// <summary>
        /// Expedition index from the icon, -1 while unknown.
        /// </summary>
        public int Exp = -1;

        public void Reset()
        {
            // Only a pin that was written gets its game pose back.
            if (T != null && Written)
            {
                T.localPosition = GamePos;
                T.localRotation = GameRot;
            }
            Written = false;
        }
    }

    private class SelTint
    {
        /// <summary>
        /// One ring sprite with the game colour being tinted and the colour last written.
        /// </summary>
        public SpriteRenderer R;
        public Color Game;
        public Color Last;
        public bool Written;
    }

    private class HSprite
    {
        /// <summary>
        /// A Hadal sprite and its full-alpha target colour.
        /// </summary>
        public SpriteRenderer R;
        public Color Col;
    }

    private class GuixLayerTint
    {
        /// <summary>
        /// One GUIX layer with its game colour and the colour last written.
        /// </summary>
        public GUIX_Layer L;
        public string Name;
        public Color Game;
        public Color Last;
        public bool Written;
    }
}
