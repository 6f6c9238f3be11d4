/*
 * Reads a JSON sheet stored next to the BepInEx root folder and writes its per-archetype weapon
 * values into the game's ArchetypeDataBlock objects, then rebuilds the ammo slots of held weapons
 * whose ammo-related values changed. Tick polls the file's write time every half second of
 * unscaled time and calls Apply when that time changes or a previous apply is pending;
 * OnEnterLevel calls Apply directly. Apply parses the sheet, sends each row's keys through
 * ApplyKey to the generic block and any differing held instance, then logs a summary and, during
 * play, shows up to three intel lines. The static fields s_lastWrite, s_nextCheck and s_pending
 * carry polling state between calls.
 */
using BepInEx;
using BepInEx.Logging;
using GameData;
using Gear;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using UnityEngine;
using BepInEx.Core.Logging.Interpolation;

namespace WorldEventAnimControl;

/// <summary>
/// _handoff/weapon_tune/무기수치.json 시트를 읽어 무기 수치(아키타입 블록)를 고친다.
/// 파일 수정시각을 0.5초 간격으로 보고, 시트가 저장될 때마다 바로 반영한다.
/// 휴행탄·탄창·탄소모가 바뀌면 들고 있는 무기의 탄약 칸 설정도 다시 돌린다.
/// </summary>
internal static class WeaponTune
{
    /// <summary>
    /// Last write time already applied; MinValue means nothing has been read yet, so the next
    /// successful read counts as the silent first load.
    /// </summary>
    private static DateTime s_lastWrite = DateTime.MinValue;
    /// <summary>
    /// Unscaled time before which Tick returns at once.
    /// </summary>
    private static float s_nextCheck;
    /// <summary>
    /// Set when the sheet was valid but archetype blocks were not yet loaded, so Tick re-applies
    /// even though the file time is unchanged.
    /// </summary>
    private static bool s_pending;
    /// <summary>
    /// Lets the sheet contain comments and trailing commas without failing the parse.
    /// </summary>
    private static readonly JsonDocumentOptions s_opt = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>
    /// Resolves to the _handoff folder one level above the BepInEx root, normalised into an
    /// absolute path.
    /// </summary>
    public static string SheetPath => Path.GetFullPath(Path.Combine(BepInEx.Paths.BepInExRootPath, "..", "_handoff", "weapon_tune", "무기수치.json"));

    /// <summary>파일 수정시각만 보는 가벼운 검사(0.5초 간격)</summary>
    public static void Tick()
    {
        // Unscaled time keeps the half-second interval independent of the game's time scale.
        if (Time.unscaledTime < s_nextCheck) return;
        s_nextCheck = Time.unscaledTime + 0.5f;
        string path;
        try
        {
            path = SheetPath;
            // A missing file leaves s_lastWrite untouched, so a file created later is still
            // treated as the first load.
            if (!File.Exists(path)) return;
        }
        catch { return; }
        DateTime w;
        try { w = File.GetLastWriteTimeUtc(path); }
        catch { return; }
        // Returns only when the time is unchanged and nothing is pending; a pending apply retries
        // every half second until the blocks exist.
        if (w == s_lastWrite && !s_pending) return;
        // Captured before s_lastWrite is overwritten, so only the very first read is silent.
        bool first = s_lastWrite == DateTime.MinValue;
        s_lastWrite = w;
        Apply(first ? "시작" : "시트 저장", !first); // 첫 검사는 조용히, 이후는 인텔 한 장
    }

    /// <summary>레벨 진입 시 — 인텔 없이 즉시 적용</summary>
    public static void OnEnterLevel()
    {
        // Exceptions from Apply outside its own try blocks are logged here instead of escaping the
        // level-entry caller.
        try { Apply("레벨 진입", false); }
        catch (Exception ex) { EntryPoint.L.LogWarning($"WEAPONTUNE 레벨 진입 적용 실패: {ex.Message}"); }
    }

    private static void Apply(string why, bool showIntel)
    {
        string json;
        try { json = File.ReadAllText(SheetPath, Encoding.UTF8); }
        catch (Exception ex)
        {
            EntryPoint.L.LogWarning($"WEAPONTUNE 시트 읽기 실패 (저장 중이면 다음에 다시): {ex.Message}");
            // One tick above MinValue never equals a real file time, so the next Tick re-reads the
            // file, and because it is not MinValue that retry is not treated as the silent first
            // load.
            s_lastWrite = DateTime.MinValue.AddTicks(1); // 강제 재시도
            return;
        }
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json, s_opt); }
        catch (Exception ex)
        {
            EntryPoint.L.LogWarning($"WEAPONTUNE 시트 형식 오류 - 적용 안 함: {ex.Message}");
            if (showIntel) Intel("<color=#4cc9cb>[무기 수치]</color> 시트 형식 오류 - 쉼표·괄호 확인 (" + Short(ex.Message) + ")");
            return;
        }
        using (doc)
        {
            var root = doc.RootElement;
            // Only a literal false turns the sheet off; a missing key or any other value keeps it
            // on. Clearing s_pending stops Tick from retrying.
            if (root.TryGetProperty("켜기", out var on) && on.ValueKind == JsonValueKind.False)
            {
                EntryPoint.L.LogInfo("WEAPONTUNE 꺼짐 (켜기 false)");
                s_pending = false;
                return;
            }
            if (!root.TryGetProperty("무기", out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                EntryPoint.L.LogWarning("WEAPONTUNE 시트에 \"무기\" 목록 없음");
                return;
            }
            // Returns before reading any row, so no block is half-changed; the retry comes from
            // Tick while s_pending is true.
            if (GameDataBlockBase<ArchetypeDataBlock>.GetAllBlocks()?.Count is null or 0) { s_pending = true; return; } // 게임 데이터 아직 안 올라옴

            s_pending = false;
            var held = HeldWeapons();
            var changes = new List<Change>();
            var ammoIds = new HashSet<uint>(); // 탄약 칸 설정이 바뀌는 아키타입(탄소모/탄창/휴행탄)
            int rows = 0, missing = 0;
            foreach (var w in arr.EnumerateArray())
            {
                // Rows that are not objects or lack an unsigned 아키타입 id are skipped and not
                // counted in rows.
                if (w.ValueKind != JsonValueKind.Object || !w.TryGetProperty("아키타입", out var idEl) || !idEl.TryGetUInt32(out uint aid)) continue;
                rows++;
                var blk = GameDataBlockBase<ArchetypeDataBlock>.GetBlock(aid);
                if (blk == null) { missing++; EntryPoint.L.LogWarning($"WEAPONTUNE 아키타입 {aid} 없음"); continue; }
                // A string 이름 only labels log and intel text; otherwise the block's own name is
                // used.
                string name = w.TryGetProperty("이름", out var nm) && nm.ValueKind == JsonValueKind.String ? nm.GetString() : blk.name;
                // 범용 블록을 맨 앞에 두고, 들고 있는 물건이 같은 아키타입의 다른 인스턴스를 쓰면 그것도 같이 고친다
                var impl = new List<ArchetypeDataBlock> { blk };
                foreach (var h in held)
                {
                    // Adds a held weapon's block only if it has the same persistentID but sits at
                    // a different native pointer from every block already listed, so each instance
                    // is written once.
                    if (h.Arch != null && h.Arch.persistentID == aid && h.Arch.Pointer != blk.Pointer && !impl.Any(t => t.Pointer == h.Arch.Pointer)) impl.Add(h.Arch);
                }
                var parts = new List<string>();
                bool ammo = false;
                // Only the exact string 특무 selects the special ammo cap for 휴행탄.
                bool special = w.TryGetProperty("칸", out var sl) && sl.ValueKind == JsonValueKind.String && sl.GetString() == "특무";
                bool manualCost = w.TryGetProperty("휴행탄", out _); // 휴행탄이 적혀 있으면 탄소모는 거기서 계산하므로 건너뜀
                foreach (var prop in w.EnumerateObject())
                {
                    if (manualCost && prop.Name == "탄소모") continue;
                    // The ammo flag is set only when ApplyKey reports an actual change, so
                    // unchanged ammo keys do not trigger an ammo slot rebuild.
                    try { if (ApplyKey(prop.Name, prop.Value, impl, parts, special)) { if (prop.Name is "탄소모" or "탄창" or "휴행탄") ammo = true; } }
                    catch (Exception ex) { parts.Add(prop.Name + " 값 오류"); EntryPoint.L.LogWarning($"WEAPONTUNE {name} '{prop.Name}' 적용 실패: {ex.Message}"); }
                }
                if (ammo) ammoIds.Add(aid);
                if (parts.Count > 0) changes.Add(new Change { Weapon = name, Text = string.Join(", ", parts) });
            }

            // Runs once after all rows so each held slot is rebuilt from the final values.
            if (ammoIds.Count > 0) RefreshAmmo(held, ammoIds);

            EntryPoint.L.LogInfo($"WEAPONTUNE {why}: 시트 {rows}줄, 바뀐 무기 {changes.Count}개{(missing > 0 ? $", 없는 아키타입 {missing}" : "")}, 들고 있는 무기 {held.Count}개");
            foreach (var c in changes) EntryPoint.L.LogInfo($"WEAPONTUNE   {c.Weapon}: {c.Text}");

            // 인텔은 플레이 중에만
            if (showIntel && GameStateManager.CurrentStateName == eGameStateName.InLevel)
            {
                if (changes.Count == 0) Intel("<color=#4cc9cb>[무기 수치]</color> 바뀐 값 없음");
                else
                {
                    int n = 0;
                    foreach (var c in changes)
                    {
                        // With five changes, three lines are shown and the fourth intel line reads
                        // 외 2개.
                        if (n == 3) { Intel($"<color=#4cc9cb>[무기 수치]</color> 외 {changes.Count - n}개 (로그 WEAPONTUNE)"); break; }
                        Intel("<color=#4cc9cb>[무기 수치]</color> " + c.Weapon + " : " + c.Text); n++;
                    }
                }
            }
        }
    }

    // ---------- 키별 적용 ----------
    // ts: 이 아키타입의 범용 블록과 — 들고 있는 물건이 쓰는 게 다르면 그것까지. 전부 같이 고친다
    private static bool ApplyKey(string key, JsonElement v, List<ArchetypeDataBlock> ts, List<string> parts, bool special)
    {
        // Current values for comparisons and messages come from the generic block; every write
        // goes to all blocks in ts.
        var b = ts[0]; // 읽기는 범용 블록 기준
        switch (key)
        {
            case "휴행탄":
            {
                // Non-integer numbers are rounded with Math.Round's default to-even rule, so 12.5
                // gives 12 and 12.6 gives 13; a string makes GetDouble throw, which Apply reports
                // as 값 오류.
                int n = v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int ni) ? ni : (int)Math.Round(v.GetDouble());
                if (n <= 0) { parts.Add("휴행탄 0 이하 무시"); return false; }
                float cap = AmmoCap(special);
                if (cap <= 0f) { parts.Add("휴행탄: 최대 탄약치를 못 읽음"); return false; }
                // Rounds count down: with cap 460 and cost 20 the current count is 23.
                var cur = b.CostOfBullet > 0 ? (int)(cap / b.CostOfBullet) : 0;
                // An unchanged count returns false, so the cost is not recomputed and the row gets
                // no ammo flag.
                if (cur == n) return false;
                float cost = CostFor(cap, n);
                ts.ForEach(t => t.CostOfBullet = cost);
                parts.Add($"휴행탄 {cur} → {n}발 (탄소모 {Fmt(cost)})");
                return true;
            }
            case "데미지": return F(parts, "데미지", b.Damage, v, x => ts.ForEach(t => t.Damage = x));
            case "산탄": return I(parts, "산탄", b.ShotgunBulletCount, v, x => ts.ForEach(t => t.ShotgunBulletCount = x));
            case "약점": return F(parts, "약점", b.PrecisionDamageMulti, v, x => ts.ForEach(t => t.PrecisionDamageMulti = x));
            case "경직": return F(parts, "경직", b.StaggerDamageMulti, v, x => ts.ForEach(t => t.StaggerDamageMulti = x));
            case "탄창": return I(parts, "탄창", b.DefaultClipSize, v, x => ts.ForEach(t => t.DefaultClipSize = x));
            case "재장전": return F(parts, "재장전", b.DefaultReloadTime, v, x => ts.ForEach(t => t.DefaultReloadTime = x));
            case "탄소모": return F(parts, "탄소모", b.CostOfBullet, v, x => ts.ForEach(t => t.CostOfBullet = x));
            case "조준": return F(parts, "조준", b.AimTransitionTime, v, x => ts.ForEach(t => t.AimTransitionTime = x));
            case "꺼내기": return F(parts, "꺼내기", b.EquipTransitionTime, v, x => ts.ForEach(t => t.EquipTransitionTime = x));
            case "충전": return F(parts, "충전", b.SpecialChargetupTime, v, x => ts.ForEach(t => t.SpecialChargetupTime = x));
            case "쿨다운": return F(parts, "쿨다운", b.SpecialCooldownTime, v, x => ts.ForEach(t => t.SpecialCooldownTime = x));
            case "산탄원뿔": return I(parts, "산탄원뿔", b.ShotgunConeSize, v, x => ts.ForEach(t => t.ShotgunConeSize = x));
            case "산탄퍼짐": return I(parts, "산탄퍼짐", b.ShotgunBulletSpread, v, x => ts.ForEach(t => t.ShotgunBulletSpread = x));
            case "ROF":
            {
                // A non-numeric value throws here and is reported by Apply's catch.
                float r = (float)v.GetDouble();
                if (r <= 0f) { parts.Add("ROF 0 이하 무시"); return false; }
                // ShotDelay is seconds per shot, so a delay of 0.1 reads as a rate of 10.
                float curR = b.ShotDelay > 0 ? 1f / b.ShotDelay : 0f;
                // The tolerance is 0.5% of the current rate but never below 0.005; at rate 10,
                // 10.04 counts as unchanged.
                if (Mathf.Abs(r - curR) < 0.005f * Mathf.Max(1f, curR)) return false;
                // A rate of 12 stores a delay of about 0.0833.
                float sd = 1f / r;
                ts.ForEach(t => t.ShotDelay = sd);
                parts.Add("ROF " + Fmt(curR) + " → " + Fmt(r));
                return true;
            }
            case "관통":
            {
                int n = v.GetInt32();
                // Disabled piercing reads as 0, whatever limit is stored.
                int curN = b.PiercingBullets ? b.PiercingDamageCountLimit : 0;
                if (n == curN) return false;
                // Zero or below only clears PiercingBullets and leaves the old count limit in
                // place.
                ts.ForEach(t => { t.PiercingBullets = n > 0; if (n > 0) t.PiercingDamageCountLimit = n; });
                parts.Add($"관통 {curN} → {n}");
                return true;
            }
            case "감쇠": // ["시작","끝"] 월드 유닛(내부값 그대로)
            {
                if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() < 2) { parts.Add("감쇠는 [시작, 끝]"); return false; }
                // Only the first two elements are read; extra elements are ignored.
                var fv = new UnityEngine.Vector2((float)v[0].GetDouble(), (float)v[1].GetDouble());
                var curF = b.DamageFalloff;
                // Both ends must be within 0.0001 for the row to count as unchanged.
                if (Mathf.Abs(fv.x - curF.x) < 0.0001f && Mathf.Abs(fv.y - curF.y) < 0.0001f) return false;
                ts.ForEach(t => t.DamageFalloff = fv);
                parts.Add($"감쇠 {Fmt(curF.x)}–{Fmt(curF.y)} → {Fmt(fv.x)}–{Fmt(fv.y)}");
                return true;
            }
            case "퍼짐": // ["지향","조준"] 각 도
            {
                if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() < 2) { parts.Add("퍼짐은 [지향, 조준]"); return false; }
                float hip = (float)v[0].GetDouble(), aim = (float)v[1].GetDouble();
                bool ch = false;
                // Hip and aim spread are compared and written independently, so one can change
                // without the other.
                if (Mathf.Abs(hip - b.HipFireSpread) > 0.0001f) { parts.Add("지향 퍼짐 " + Fmt(b.HipFireSpread) + " → " + Fmt(hip)); ts.ForEach(t => t.HipFireSpread = hip); ch = true; }
                if (Mathf.Abs(aim - b.AimSpread) > 0.0001f) { parts.Add("조준 퍼짐 " + Fmt(b.AimSpread) + " → " + Fmt(aim)); ts.ForEach(t => t.AimSpread = aim); ch = true; }
                return ch;
            }
            case "점사": // ["발수","간격"]
            {
                if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() < 2) { parts.Add("점사는 [발수, 간격]"); return false; }
                int cnt = v[0].GetInt32();
                float dl = (float)v[1].GetDouble();
                bool ch = false;
                // Shot count and delay are handled separately; either change makes the key return
                // true.
                if (cnt != b.BurstShotCount) { parts.Add($"점사 {b.BurstShotCount}발 → {cnt}발"); ts.ForEach(t => t.BurstShotCount = cnt); ch = true; }
                if (Mathf.Abs(dl - b.BurstDelay) > 0.0001f) { parts.Add("점사 간격 " + Fmt(b.BurstDelay) + " → " + Fmt(dl)); ts.ForEach(t => t.BurstDelay = dl); ch = true; }
                return ch;
            }
            // Unknown keys, including 아키타입, 이름 and 칸, change nothing and add no text.
            default: return false;
        }
    }

    private static bool F(List<string> parts, string label, float cur, JsonElement v, Action<float> set)
    {
        // Differences under 0.0001 count as unchanged, so float noise from the sheet makes no
        // change.
        float x = (float)v.GetDouble();
        if (Mathf.Abs(x - cur) < 0.0001f) return false;
        set(x);
        parts.Add($"{label} {Fmt(cur)} → {Fmt(x)}");
        return true;
    }

    private static bool I(List<string> parts, string label, int cur, JsonElement v, Action<int> set)
    {
        // Same rounding rule as 휴행탄: integers are taken directly, other numbers are rounded to
        // even.
        int x = v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int ix) ? ix : (int)Math.Round(v.GetDouble());
        if (x == cur) return false;
        set(x);
        parts.Add($"{label} {cur} → {x}");
        return true;
    }

    // ---------- 탄약 ----------
    private static float AmmoCap(bool special)
    {
        try
        {
            var blocks = GameDataBlockBase<PlayerDataBlock>.GetAllBlocks();
            // Fixed fallbacks are used when player data blocks are missing or unreadable.
            if (blocks == null || blocks.Count == 0) return special ? 230f : 460f;
            var p = blocks[0];
            // Only the first player data block is consulted.
            return special ? p.AmmoSpecialMaxCap : p.AmmoStandardMaxCap;
        }
        catch { return special ? 230f : 460f; }
    }

    /// <summary>
    /// 휴행탄에 넣은 수 그대로 슬롯이 잡히도록 탄소모를 정한다 — cap/n을 소수 4자리로 어림한 뒤,
    /// int(cap/cost)가 n에 못 미치면 1e-4씩 깎는다(최대 50번).
    /// </summary>
    internal static float CostFor(float cap, int n)
    {
        // For cap 460 and n 7, 460/7 rounds to 65.7143, but 460/65.7143 is just under 7, so the
        // truncated count would be 6.
        var c = (float)Math.Round(cap / n, 4);
        // One step down to 65.7142 gives just over 7, so the loop stops; the guard caps it at 50
        // steps.
        for (int guard = 0; (int)(cap / c) < n && guard < 50; guard++) c -= 0.0001f;
        return c;
    }

    // ---------- 들고 있는 무기 ----------
    private struct Held { public Player.InventorySlot Slot; public ItemEquippable Item; public ArchetypeDataBlock Arch; }

    /// <summary>들고 있는 메인·스페셜 무기와 그 아키타입.
    /// 물건의 ArchetypeData와, BulletWeapon이면 m_archeType.m_archetypeData가 다른 인스턴스일 때 그것도 담는다.</summary>
    private static List<Held> HeldWeapons()
    {
        // Each slot can contribute two entries with the same Slot and Item when the weapon's
        // archetype object holds a different block instance.
        var list = new List<Held>();
        BackpackItem bi = null;
        try
        {
            var bp = PlayerBackpackManager.LocalBackpack;
            if (bp == null) return list;
            foreach (var slot in new[] { InventorySlot.GearStandard, InventorySlot.GearSpecial })
            {
                // Empty slots or items without an instance are skipped; bi is reused across both
                // slots.
                if (!bp.TryGetBackpackItem(slot, ref bi) || bi == null || bi.Instance == null) continue;
                var eq = bi.Instance.TryCast<ItemEquippable>();
                if (eq == null) continue;
                ArchetypeDataBlock gen = null;
                // A failing ArchetypeData read still records the item with a null Arch.
                try { gen = eq.ArchetypeData; } catch { }
                list.Add(new Held { Slot = slot, Item = eq, Arch = gen });
                try
                {
                    var gear = eq.TryCast<BulletWeapon>();
                    var at = gear != null ? gear.m_archeType : null;
                    var az = at != null ? at.m_archetypeData : null;
                    // Added only when it is a distinct native object, which Apply then writes
                    // alongside the generic block.
                    if (az != null && (gen == null || az.Pointer != gen.Pointer)) list.Add(new Held { Slot = slot, Item = eq, Arch = az });
                }
                catch { }
            }
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"WEAPONTUNE 들고 있는 무기 확인 실패: {ex.Message}"); }
        // Partial results gathered before an exception are still returned.
        return list;
    }

    /// <summary>바뀐 아키타입을 쓰는 들고 있는 무기의 탄약 칸을 다시 설정한다(칸마다 한 번).</summary>
    private static void RefreshAmmo(List<Held> held, HashSet<uint> ids)
    {
        try
        {
            var bp = PlayerBackpackManager.LocalBackpack;
            if (bp == null || bp.AmmoStorage == null) return;
            // Tracks slots already rebuilt, since one slot can appear twice in held.
            var done = new HashSet<InventorySlot>();
            foreach (var h in held)
            {
                // Skips entries whose archetype did not change in ammo values and any slot already
                // rebuilt.
                if (h.Arch == null || !ids.Contains(h.Arch.persistentID) || !done.Add(h.Slot)) continue;
                var slot = bp.AmmoStorage.GetInventorySlotAmmo(h.Slot);
                if (slot == null) continue;
                // Prefers the block looked up by id, falling back to the held instance when the
                // lookup returns null.
                var fresh = GameDataBlockBase<ArchetypeDataBlock>.GetBlock(h.Arch.persistentID) ?? h.Arch;
                // Read before Setup so the log can show the old and new maximum bullets.
                int oldCap = slot.BulletsMaxCap;
                // Rebuilds the slot from the new bullet cost and clip size, passing 0 as the third
                // argument.
                slot.Setup(fresh.CostOfBullet, fresh.DefaultClipSize, 0f);
                try { bp.AmmoStorage.UpdateSlotAmmoUI(h.Slot); } catch { } // HUD 숫자 갱신
                EntryPoint.L.LogInfo($"WEAPONTUNE   {h.Slot} 탄약 칸 다시 설정: 탄소모 {Fmt(fresh.CostOfBullet)}, 탄창 {fresh.DefaultClipSize}, 최대 {oldCap} → {slot.BulletsMaxCap}발");
            }
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"WEAPONTUNE 탄약 칸 갱신 실패: {ex.Message}"); }
    }

    // ---------- 인텔 ----------
    private static void Intel(string text)
    {
        try
        {
            // A single event with no type, no trigger and no delay exists only to carry the intel
            // text.
            var obj = new WardenObjectiveEventData { Type = eWardenObjectiveEventType.None, Trigger = eWardenObjectiveEventTrigger.None, Delay = 0f, WardenIntel = Loc.NewText() };
            obj.WardenIntel.UntranslatedText = text;
            var list = new Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData>();
            list.Add(obj);
            // Runs the one-event list straight away so the text appears during play; any failure
            // is only logged.
            WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(list, eWardenObjectiveEventTrigger.None, true, 0f, default(Il2CppStructArray<eWardenObjectiveEventType>));
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"WEAPONTUNE 인텔 표시 실패: {ex.Message}"); }
    }

    /// <summary>
    /// Rounds to four decimals with invariant culture so numbers always use a dot.
    /// </summary>
    private static string Fmt(float x) => Math.Round(x, 4).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Caps parse error text at 60 characters plus an ellipsis so the intel line stays short.
    /// </summary>
    private static string Short(string s) => s.Length > 60 ? s.Substring(0, 60) + "…" : s;
    /// <summary>
    /// One weapon's name and its joined change descriptions, used for the log and intel lines.
    /// </summary>
    private struct Change { public string Weapon; public string Text; }
}
