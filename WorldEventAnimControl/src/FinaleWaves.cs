/*
 * Runs a config-driven sequence of scripted enemy waves for one level, loaded from a JSON file
 * next to the plugin assembly. ZoneStart moves from Off to Timed, ZoneDone moves to After, Finish
 * ends in Done, and Clear resets to Off. Tick is polled each frame: batches whose time has come
 * queue spawn requests on the master, and at most one request becomes an enemy per tick, spaced by
 * SpawnGap. Queued points are first snapped onto navmesh a player can reach. A cap on weighted
 * live enemies throttles repeating batches, and the loudest queued roar is broadcast at most once
 * per RoarGap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using AIGraph;
using Enemies;
using HarmonyLib;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;
using UnityEngine.AI;

namespace WorldEventAnimControl;

internal static class FinaleWaves
{
    /// <summary>
    /// Lets the hand-edited config carry comments and trailing commas, and match property names in
    /// any case.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };

    private static Config? s_cfg;
    private static float s_t0;
    /// <summary>
    /// Per-index arrays parallel to Config.Timed or Config.AfterZone; they are allocated when each
    /// phase starts.
    /// </summary>
    private static bool[]? s_timedDone;
    private static float[]? s_afterNext;
    private static float[]? s_afterStart;
    private static float[]? s_timedNext;
    private static float s_nextSpawn;
    private static int s_made, s_failed;
    private static float s_nextRoar;
    /// <summary>
    /// Pending roar for the current tick; `has` tells a real entry from the default value, and Tick
    /// clears it after reading.
    /// </summary>
    private static (int rank, byte kind, byte vol, Vector3 pos, bool has) s_roar;
    private static Phase s_phase = Phase.Off;
    private static readonly List<EnemyAgent> s_alive = new();
    private static readonly System.Collections.Generic.Queue<(uint Enemy, Vector3 Pos, string Tag)> s_queue = new();
    /// <summary>
    /// Memo of snapped spawn points, keyed on the requested point rounded to 0.1 m. Only positions
    /// that reached a player are stored, so failed points are re-checked on each call.
    /// </summary>
    private static readonly Dictionary<(int, int, int, int), (bool Nav, Vector3 Pos)> s_resolved = new();

    private static readonly System.Random s_rng = new();

    private const int MASK = -1;

    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(FinaleWaves).Assembly.Location) ?? "",
        "WorldEventAnimControl", "FinaleWaves.json");

    /// <summary>
    /// True only while waves are running and the config has music turned on; PostHasWave reads it.
    /// </summary>
    internal static bool MusicActive => s_cfg != null && s_cfg.Music
        && (s_phase == Phase.Timed || s_phase == Phase.After);

    public static void Clear()
    {
        s_cfg = null; s_phase = Phase.Off; s_queue.Clear();
        s_made = s_failed = 0; s_resolved.Clear();
        s_roar = default; s_nextRoar = 0;
        s_alive.Clear();
    }

    /// <summary>
    /// An enemy ID missing from AliveWeights counts as 1. Negative weights are clamped to 0, so
    /// those enemies don't count toward the cap.
    /// </summary>
    private static float Weight(uint id) =>
        (s_cfg?.AliveWeights != null && s_cfg.AliveWeights.TryGetValue(id.ToString(), out var w)) ? Mathf.Max(0f, w) : 1f;

    private static float AliveCount()
    {
        float n = 0;
        // Walks backwards so that RemoveAt on dead or destroyed agents doesn't skip the next
        // entry. It prunes s_alive as a side effect.
        for (int i = s_alive.Count - 1; i >= 0; i--)
        {
            var a = s_alive[i]; bool ok = false; uint id = 0;
            try { ok = a != null && a.Alive; if (ok) id = a.EnemyDataID; } catch { }
            if (!ok) { s_alive.RemoveAt(i); continue; }
            n += Weight(id);
        }
        return n;
    }

    /// <summary>
    /// Returns how many of n enemies fit under MaxAlive, counting both live enemies and queued
    /// requests by weight. Example: MaxAlive 20, live weight 12, queued 3, and an enemy of weight 2
    /// give room 5, so floor(2.5) = 2. A MaxAlive of 0 or less means no cap.
    /// </summary>
    private static int Capped(int n, uint enemy)
    {
        if (s_cfg!.MaxAlive <= 0) return n;
        float pend = 0;
        foreach (var q in s_queue) pend += Weight(q.Enemy);
        float room = s_cfg.MaxAlive - AliveCount() - pend;
        // The 0.01 floor keeps a zero-weight enemy from dividing by zero; the +0.0001 absorbs
        // float error before flooring.
        float w = Mathf.Max(0.01f, Weight(enemy));
        return Mathf.Min(n, Mathf.FloorToInt(room / w + 0.0001f));
    }

    /// <summary>
    /// Fires one round of a repeating batch once `next` is due, then schedules the next round Every
    /// seconds later (at least 1 s).
    /// </summary>
    private static void Repeat(Batch b, float now, float start, ref float next, string why)
    {
        if (now < next) return;
        float t = now - start;
        int n = b.Count;
        // Ramp starts at 25% of Count and grows linearly to full over RampSeconds. Example: Count
        // 10, ramp 60 s, t = 20 s gives factor 0.5, so 5 enemies.
        if (b.RampSeconds > 0)
            n = Mathf.Max(1, Mathf.CeilToInt(b.Count * Mathf.Clamp(0.25f + 0.75f * t / b.RampSeconds, 0.25f, 1f)));
        n = Capped(n, b.Enemy);
        // When the cap leaves no room, the round is retried one second later rather than waiting a
        // full interval.
        if (n <= 0) { next = now + 1f; return; }
        Enqueue(b, n, $"{why} +{t:0}초" + (n < b.Count ? $" (제한 {s_cfg!.MaxAlive}마리라 {n}마리만)" : ""));
        next = now + Mathf.Max(1f, b.Every);
    }

    [HarmonyPatch(typeof(Mastermind), nameof(Mastermind.HasSurvivalWaveSituation), MethodType.Getter)]
    [HarmonyPostfix]
    private static void PostHasWave(ref bool __result)
    {
        if (!__result && MusicActive) __result = true;
    }

    /// <summary>
    /// Collects navmesh points under players within 4 m. The first pass takes living players only;
    /// the second pass takes every player, and runs only when no living player gave a point.
    /// </summary>
    private static List<Vector3> Targets()
    {
        var outp = new List<Vector3>();
        try
        {
            var live = PlayerManager.PlayerAgentsInLevel;
            if (live == null) return outp;
            for (int pass = 0; pass < 2 && outp.Count == 0; pass++)
                for (int i = 0; i < live.Count; i++)
                {
                    var a = live[i];
                    if (a == null) continue;
                    if (pass == 0 && !((Agents.Agent)a).Alive) continue;
                    if (NavMesh.SamplePosition((a as Agents.Agent).Position, out var h, 4f, MASK)) outp.Add(h.position);
                }
        }
        catch { }
        return outp;
    }

    /// <summary>
    /// Moves a requested spawn point onto navmesh from which some player is reachable. It searches
    /// outward in rings up to SnapRadius, with one sample at the centre and 12 on each ring. Hits
    /// more than 2.5 m above or below the request are rejected.
    /// </summary>
    private static Vector3 Resolve(Vector3 p, uint enemy, string tag, out bool onNav)
    {
        onNav = false;
        var key = (0, Mathf.RoundToInt(p.x * 10f), Mathf.RoundToInt(p.y * 10f), Mathf.RoundToInt(p.z * 10f));
        if (s_resolved.TryGetValue(key, out var memo)) { onNav = memo.Nav; return memo.Pos; }
        try
        {
            var targets = Targets();
            bool have = targets.Count > 0;
            var path = new NavMeshPath();
            var rings = new[] { 0f, 1.5f, 3f, 4.5f, 6f, 8f, 10f, 12f, 15f, 18f, 22f };
            Vector3 aboard = default; bool gotAboard = false;
            foreach (var r in rings)
            {
                if (r > s_cfg!.SnapRadius + 0.01f) break;
                int n = r <= 0 ? 1 : 12;
                for (int i = 0; i < n; i++)
                {
                    float ang = i * Mathf.PI * 2 / n;
                    var q = new Vector3(p.x + Mathf.Cos(ang) * r, p.y, p.z + Mathf.Sin(ang) * r);
                    if (!NavMesh.SamplePosition(q, out var hit, 1.2f, MASK)) continue;
                    if (Mathf.Abs(hit.position.y - p.y) > 2.5f) continue;
                    // Remembers the first usable navmesh hit as a fallback, for use when no
                    // reachable point is found or no players exist.
                    if (!gotAboard) { gotAboard = true; aboard = hit.position; }
                    if (!have) continue;
                    bool reach = false;
                    foreach (var t in targets)
                        if (NavMesh.CalculatePath(hit.position, t, MASK, path) && path.status == NavMeshPathStatus.PathComplete)
                        { reach = true; break; }
                    if (!reach) continue;
                    if (Vector3.Distance(hit.position, p) > 1f)
                        EntryPoint.L.LogWarning($"FINALE 젠 자리 '{tag}' ({p.x:F1},{p.y:F1},{p.z:F1}) 는 적 {enemy} 이(가) 못 나옴 -> {Vector3.Distance(hit.position, p):F1} m 옆 ({hit.position.x:F1},{hit.position.y:F1},{hit.position.z:F1}) 으로 옮김");
                    s_resolved[key] = (true, hit.position);
                    onNav = true; return hit.position;
                }
            }
            // With no player targets, reachability can't be tested, so the nearest navmesh hit is
            // used, or the raw point if there is none.
            if (!have)
            {
                if (gotAboard) { onNav = true; return aboard; }
                return p;
            }
            EntryPoint.L.LogWarning($"FINALE 젠 자리 '{tag}' ({p.x:F1},{p.y:F1},{p.z:F1}): {s_cfg!.SnapRadius:0} m 안에 적 {enemy} 이(가) 플레이어에게 갈 수 있는 바닥 없음 (바닥 {(gotAboard ? "있음 - 길이 끊김, 가장 가까운 바닥에 세움" : "없음 - 그 자리 그대로")})");
            if (gotAboard) { onNav = true; return aboard; }
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"FINALE 젠 자리 검사 실패: {ex.Message}"); }
        return p;
    }

    /// <summary>
    /// Gives the roar kind and loudness for an enemy. A RoarTypes entry overrides the built-in
    /// table, with its kind clamped to 0–7 and a fixed loudness of 5.
    /// </summary>
    private static (byte kind, int vol) RoarOf(uint enemy)
    {
        if (s_cfg!.RoarTypes != null && s_cfg.RoarTypes.TryGetValue(enemy.ToString(), out int rk))
            return ((byte)Mathf.Clamp(rk, 0, 7), 5);
        switch (enemy)
        {
            case 29: return (4, 9);
            case 36: return (2, 9);
            case 42: return (5, 7);
            case 30:
            case 39: return (7, 6);
            case 21: return (3, 5);
            case 11:
            case 33: return (1, 3);
            default: return (0, 4);
        }
    }

    /// <summary>
    /// Returns true only when the file exists, parses, is Enabled, and an expedition is active. A
    /// LevelLayout of 0 matches any layout; any other value must equal the active layout.
    /// </summary>
    private static bool Load()
    {
        s_cfg = null;
        try
        {
            if (!File.Exists(ConfigPath)) return false;
            var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            var active = RundownManager.ActiveExpedition;
            if (cfg == null || !cfg.Enabled || active == null) return false;
            if (cfg.LevelLayout != 0 && cfg.LevelLayout != active.LevelLayoutData) return false;
            s_cfg = cfg;
            return true;
        }
        catch (Exception ex) { EntryPoint.L.LogError($"FINALE 설정 읽기 실패: {ex.Message}"); return false; }
    }

    internal static void ZoneStart()
    {
        // Guarded so that repeated calls during a run don't restart the timetable.
        if (s_phase != Phase.Off) return;
        if (!Load()) return;
        s_phase = Phase.Timed; s_t0 = Time.time;
        s_timedDone = new bool[s_cfg!.Timed.Count];
        // Negative At values are treated as 0, so those batches are due immediately.
        s_timedNext = s_cfg.Timed.Select(b => s_t0 + Mathf.Max(0, b.At)).ToArray();
        EntryPoint.L.LogInfo($"FINALE 존 스캔 웨이브 시작: 시간표 {s_cfg.Timed.Count}묶음 (반복 {s_cfg.Timed.Count(b => b.Every > 0)}종, 살아 있는 적 제한 {s_cfg.MaxAlive}) (방장 {SNet.IsMaster})");
    }

    internal static void ZoneDone()
    {
        if (s_cfg == null || s_phase != Phase.Timed) return;
        // One-shot Timed batches that have not fired yet are only counted for the log. After this
        // switch Tick no longer visits Timed, so they never spawn.
        var unfinished = s_cfg.Timed.Where((b, i) => b.Every <= 0 && !s_timedDone![i]).Count();
        s_phase = Phase.After; s_t0 = Time.time;
        s_afterNext = s_cfg.AfterZone.Select(b => Time.time + Mathf.Max(0, b.At)).ToArray();
        s_afterStart = s_cfg.AfterZone.Select(b => Time.time + Mathf.Max(0, b.At)).ToArray();
        EntryPoint.L.LogInfo($"FINALE 존 스캔 끝: 안 나온 시간표 {unfinished}묶음 취소, 반복 웨이브 {s_cfg.AfterZone.Count}종 시작");
    }

    internal static void Finish()
    {
        if (s_phase == Phase.Off || s_phase == Phase.Done) return;
        s_phase = Phase.Done;
        s_queue.Clear();
        EntryPoint.L.LogInfo($"FINALE 끝: 웨이브 멈춤 (만든 적 {s_made}, 실패 {s_failed})");
    }

    /// <summary>
    /// Only the master queues spawns. Without OnePoint, points are used round-robin from a random
    /// starting index; with OnePoint, every enemy in the batch uses that same point.
    /// </summary>
    private static void Enqueue(Batch b, int count, string why)
    {
        if (!SNet.IsMaster || count <= 0) return;
        if (!s_cfg!.SpawnPoints.TryGetValue(b.Points ?? "", out var pts) || pts == null || pts.Count == 0)
        { EntryPoint.L.LogWarning($"FINALE 젠 위치 '{b.Points}' 없음 ({why})"); return; }
        int baseIdx = s_rng.Next(pts.Count);
        bool air = s_cfg.AirPoints != null && s_cfg.AirPoints.Contains(b.Points ?? "");
        var one = Vector3.zero;
        for (int k = 0; k < count; k++)
        {
            var pt = pts[b.OnePoint ? baseIdx : (baseIdx + k) % pts.Count];
            var center = new Vector3(pt[0], pt[1], pt[2]);
            var jitter = UnityEngine.Random.insideUnitCircle * s_cfg.Spread;
            var pos = center + new Vector3(jitter.x, 0, jitter.y);
            // Air points keep the raw jittered position. Ground points are snapped by Resolve, and
            // the jitter is applied again only if it lands on navmesh within 1.5 m in height, with
            // a clear navmesh line from the snapped point.
            if (!air)
            {
                var fixedp = Resolve(center, b.Enemy, b.Points!, out bool onNav);
                pos = fixedp;
                if (onNav)
                {
                    try
                    {
                        if (NavMesh.SamplePosition(fixedp + new Vector3(jitter.x, 0, jitter.y), out var hit, 1f, MASK)
                            && Mathf.Abs(hit.position.y - fixedp.y) < 1.5f
                            && !NavMesh.Raycast(fixedp, hit.position, out _, MASK))
                            pos = hit.position;
                    }
                    catch { }
                }
            }
            if (k == 0) one = pos;
            s_queue.Enqueue((b.Enemy, pos, b.Points!));
        }
        if (s_cfg.Roar)
        {
            var (kind, vol) = RoarOf(b.Enemy);
            // Group size sets the roar volume: 9 or more gives 3, 4–8 gives 2, otherwise 1.
            // Loudness 9 forces 3. Example: enemy 29 gives (4, 9), so rank 9*10+3 = 93. Only the
            // highest rank queued in a tick is kept.
            byte gv = (byte)(count >= 9 ? 3 : count >= 4 ? 2 : 1);
            if (vol >= 9) gv = 3;
            int rank = vol * 10 + gv;
            if (!s_roar.has || rank > s_roar.rank) s_roar = ((byte)rank, kind, gv, one, true);
        }
        EntryPoint.L.LogInfo($"FINALE {why}: 적 {b.Enemy} x{count} @ '{b.Points}'" + (b.OnePoint ? " (한 곳)" : "") + (b.Note.Length > 0 ? " " + b.Note : ""));
    }

    internal static void Tick()
    {
        if (s_cfg == null || s_phase == Phase.Off || s_phase == Phase.Done) return;
        try
        {
            float t = Time.time;
            if (s_phase == Phase.Timed)
            {
                for (int i = 0; i < s_cfg.Timed.Count; i++)
                {
                    var b = s_cfg.Timed[i];
                    // Batches with Every > 0 repeat through Repeat. The others fire exactly once,
                    // when elapsed time reaches At.
                    if (b.Every > 0)
                    {
                        Repeat(b, t, s_t0 + Mathf.Max(0, b.At), ref s_timedNext![i], "존 스캔 반복");
                        continue;
                    }
                    if (s_timedDone![i] || t - s_t0 < b.At) continue;
                    s_timedDone[i] = true;
                    Enqueue(b, b.Count, $"{b.At:0}초");
                }
            }
            else if (s_phase == Phase.After)
            {
                for (int i = 0; i < s_cfg.AfterZone.Count; i++)
                    Repeat(s_cfg.AfterZone[i], t, s_afterStart![i], ref s_afterNext![i], "반복");
            }
            if (s_roar.has)
            {
                // The pending roar is cleared whether or not it is sent, so roars queued during
                // the RoarGap cooldown are dropped, not delayed.
                var rc = s_roar; s_roar = default;
                if (SNet.IsMaster && t >= s_nextRoar)
                {
                    s_nextRoar = t + Mathf.Max(0, s_cfg.RoarGap);
                    try { LG_LevelInteractionManager.SendWaveRoarSoundInformation(rc.kind, rc.vol, false, rc.pos); }
                    catch (Exception ex) { EntryPoint.L.LogWarning($"FINALE 울음소리 실패: {ex.Message}"); }
                }
            }
            // Dequeues at most one request per tick, so a large batch is spread out over SpawnGap
            // intervals.
            if (s_queue.Count > 0 && t >= s_nextSpawn)
            {
                s_nextSpawn = t + Mathf.Max(0, s_cfg.SpawnGap);
                var next = s_queue.Dequeue();
                Spawn(next.Enemy, next.Pos, next.Tag);
            }
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"FINALE 갱신 실패: {ex.Message}"); }
    }

    private static void Spawn(uint id, Vector3 pos, string tag)
    {
        try
        {
        var dim = eDimensionIndex.Reality;
        AIG_CourseNode node = null;
        bool found = false;
        // Looks for an AI course node at widening radii around the point. If none is found, it
        // falls back to the first configured spawn point that has a node within 3 m.
        foreach (float rad in new[] { 2f, 6f, 15f })
            { try { found = AIG_CourseNode.TryGetCourseNode(dim, pos, rad, out node) && node != null; } catch { } if (found) break; }
        if (!found)
        {
            foreach (var kv in s_cfg!.SpawnPoints)
            {
                foreach (var pt in kv.Value)
                    { try { found = AIG_CourseNode.TryGetCourseNode(dim, new Vector3(pt[0], pt[1], pt[2]), 3f, out node) && node != null; } catch { } if (found) break; }
                if (found) break;
            }
        }
        if (!found) { s_failed++; EntryPoint.L.LogWarning($"FINALE 적 {id} @ ({pos.x:F1},{pos.y:F1},{pos.z:F1}) '{tag}': 길찾기 노드 없음"); return; }
        // Faces the new enemy horizontally toward a fixed point, taken at the spawn's own height.
        var dir = new Vector3(78.748f, pos.y, 461.893f) - pos;
        var rot = dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
        // Every created agent is tracked in s_alive so that AliveCount can weigh it against
        // MaxAlive.
        var agent = EnemyAllocator.Current.SpawnEnemy(id, node, Agents.AgentMode.Agressive, pos, rot, null, -1);
        if (agent != null) { s_made++; s_alive.Add(agent); }
        else s_failed++;
        }
        catch (Exception ex) { s_failed++; EntryPoint.L.LogWarning($"FINALE 적 {id} 만들기 실패: {ex.Message}"); }
    }

    /// <summary>
    /// One-line status for diagnostics. The memo keys are divided back by 10 to show the requested
    /// points, and "NO WAY" marks entries without navmesh.
    /// </summary>
    internal static string Debug()
    {
        if (s_cfg == null) return "off";
        string drama = "?";
        try { drama = DramaManager.CurrentStateEnum.ToString(); } catch { }
        var s = new System.Text.StringBuilder($"phase {s_phase} t {Time.time - s_t0:0.0}s queue {s_queue.Count} made {s_made} alive {AliveCount():0.#}/{s_cfg.MaxAlive} failed {s_failed} drama {drama} music {MusicActive}");
        foreach (var kv in s_resolved)
            s.Append($" | ({kv.Key.Item2 / 10f:F1},{kv.Key.Item3 / 10f:F1},{kv.Key.Item4 / 10f:F1}) -> {(kv.Value.Nav ? $"({kv.Value.Pos.x:F1},{kv.Value.Pos.y:F1},{kv.Value.Pos.z:F1})" : "NO WAY")}");
        return s.ToString();
    }

    /// <summary>
    /// One timetable entry. At is seconds from the phase start; Every &gt; 0 makes it repeat;
    /// Points names a key in SpawnPoints.
    /// </summary>
    private class Batch
    {
        public float At { get; set; }
        public float Every { get; set; }
        public float RampSeconds { get; set; }
        public uint Enemy { get; set; }
        public int Count { get; set; }
        public bool OnePoint { get; set; }
        public string? Points { get; set; } = "";
        public string Note { get; set; } = "";
    }

    private class Config
    {
        public bool Enabled { get; set; }
        public uint LevelLayout { get; set; }
        /// <summary>
        /// Each point is read as three floats: x, y, z.
        /// </summary>
        public Dictionary<string, List<float[]>> SpawnPoints { get; set; }
        public float Spread { get; set; }
        public float SpawnGap { get; set; }
        public List<string>? AirPoints { get; set; }
        public float SnapRadius { get; set; }
        public bool Roar { get; set; }
        public float RoarGap { get; set; }
        public Dictionary<string, int>? RoarTypes { get; set; }
        public bool Music { get; set; }
        public int MaxAlive { get; set; }
        public Dictionary<string, float>? AliveWeights { get; set; }
        public List<Batch> Timed { get; set; }
        public List<Batch> AfterZone { get; set; }
    }

    private enum Phase { Off, Timed, After, Done }
}
