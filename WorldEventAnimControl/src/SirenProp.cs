/*
 * Puts spinning siren props into a level from a JSON file and switches them with world events.
 * Setup reads the file, finds the named scene objects and the animated parts their animation
 * triggers drive, and places sirens at the lamp positions it finds or at fixed coordinates. It can
 * also hide objects. OnEvent turns groups on or off through SetOn, and Tick rotates the rotors,
 * ramps brightness during fade-in and pushes transform changes to each light's ClusteredLight.
 * Debug keys place, list and delete test sirens, and the placements are saved to a second JSON
 * file. Clear destroys everything spawned, and Setup calls it first.
 */
using BepInEx.Logging;
using GTFO.API;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace WorldEventAnimControl
{
    internal static class SirenProp
    {
        public const uint EVENT_ID = 0x21D4;

        private const string PREFAB = "assets/bridetia/props/bridetia_siren.prefab";

        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Running state per configured group, keyed by group name without regard to case. A later
        /// group with the same Name replaces an earlier entry.
        /// </summary>
        private static readonly Dictionary<string, Running> s_groups = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// ClusteredLight lookups keyed by the native pointer of their Light, so Tick does not call
        /// GetComponent for every light on every frame. Clear empties it.
        /// </summary>
        private static readonly Dictionary<IntPtr, ClusteredLight> s_clCache = new();
        /// <summary>
        /// Test sirens placed with F10, in placement order. This list is what SavePlaced writes and
        /// what DeleteAimed searches.
        /// </summary>
        private static readonly List<Placed> s_placed = new();
        /// <summary>
        /// Single run that holds every test siren. It is created on the first F10 press and is
        /// separate from the configured groups.
        /// </summary>
        private static Running s_test;
        /// <summary>
        /// One-shot flags so the light-state and material diagnostics are logged only once. Clear
        /// does not reset them.
        /// </summary>
        private static bool s_loggedLight, s_loggedMat;

        /// <summary>
        /// Smoothstep: clamps to 0..1 and then eases in and out. For example, 0.25 gives 0.0625 ×
        /// 2.5 = 0.156 and 0.5 gives 0.5.
        /// </summary>
        private static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        #region 설정 파일

        /// <summary>
        /// RGB colour with components in 0..1. The default is a strong red (1, 0.05, 0.03).
        /// </summary>
        private class Col
        {
            public float r { get; set; } = 1;
            public float g { get; set; } = .05f;
            public float b { get; set; } = .03f;
        }

        /// <summary>
        /// One fixed siren position. When the normal (nx, ny, nz) is near zero, the orientation
        /// comes only from RotY and Ceiling. Otherwise the siren is aligned to that normal, and
        /// Upright chooses wall-standing over lying flat on the surface.
        /// </summary>
        private class Pos
        {
            public float x { get; set; }
            public float y { get; set; }
            public float z { get; set; }
            public float RotY { get; set; }
            public bool Ceiling { get; set; }
            public float nx { get; set; }
            public float ny { get; set; }
            public float nz { get; set; }
            public bool Upright { get; set; }
        }

        /// <summary>
        /// One siren group from the config. LevelLayout 0 matches every layout. Name is the
        /// dictionary key and the event filter. FadeIn and SpinUp are in seconds, and a negative
        /// SpinUp means the spin ramp reuses FadeIn.
        /// </summary>
        private class Group
        {
            public uint LevelLayout { get; set; } = 0;
            public string Name { get; set; } = "";
            public List<string> ReplaceObjects { get; set; } = new();
            public List<Pos> Positions { get; set; } = new();

            public Col Color { get; set; } = new();
            public float Intensity { get; set; } = 3f;
            public float Range { get; set; } = 12f;
            public float SpotAngle { get; set; } = 45f;
            public float DegPerSec { get; set; } = 190f;
            public Col LensColor { get; set; } = new();
            /// <summary>
            /// Values of 4 or more give four beams. Anything lower gives two beams (LightPoint_0
            /// and LightPoint_2).
            /// </summary>
            public int Beams { get; set; } = 2;
            public float GlowIntensity { get; set; } = 1f;
            public float GlowRange { get; set; } = 2.5f;
            public float Scale { get; set; } = 1f;
            public float FadeIn { get; set; } = 3f;
            public float SpinUp { get; set; } = -1f;
        }

        /// <summary>
        /// Names a scene object to deactivate on a matching layout. LevelLayout 0 matches every
        /// layout.
        /// </summary>
        private class Hide
        {
            public uint LevelLayout { get; set; } = 0;
            public string Name { get; set; } = "";
        }

        private class Config
        {
            public List<Group> Groups { get; set; } = new();
            public List<Hide> HideObjects { get; set; } = new();
        }

        /// <summary>
        /// One spawned siren. Lights and Target are parallel lists: Target[i] is the full intensity
        /// for Lights[i], with the spot beams first and the optional glow last.
        /// </summary>
        private class Instance
        {
            public GameObject Root;
            public Transform Rotor;
            public List<Light> Lights = new();
            public List<float> Target = new();
        }

        /// <summary>
        /// Runtime state of a group. OnAt is the Time.time at the last off-to-on switch, and Fading
        /// stays true until the brightness ramp reaches 1. Until is the time at which Tick switches
        /// the run off, and float.MaxValue means never.
        /// </summary>
        private class Running
        {
            public Group Def;
            public bool On, Fading;
            public float OnAt;
            public List<Instance> Items = new();
            public float Until = float.MaxValue;
        }

        /// <summary>
        /// Saved form of a test placement. Root is excluded from JSON and exists only to find the
        /// live object again for deletion.
        /// </summary>
        private class Placed
        {
            [JsonIgnore]
            public GameObject Root;
            public float x { get; set; }
            public float y { get; set; }
            public float z { get; set; }
            public float nx { get; set; }
            public float ny { get; set; }
            public float nz { get; set; }
            public bool Upright { get; set; }
            public int Zone { get; set; }
        }

        #endregion

        /// <summary>
        /// The config sits in a WorldEventAnimControl folder beside the plugin assembly.
        /// </summary>
        private static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(SirenProp).Assembly.Location) ?? "", "WorldEventAnimControl", "SirenProps.json");

        /// <summary>
        /// Looks the prefab up among the assets already loaded by the asset API. It returns null
        /// and logs a warning on each call when the asset is missing, so Spawn then places nothing.
        /// </summary>
        private static GameObject Prefab()
        {
            GameObject p = AssetAPI.GetLoadedAsset(PREFAB)?.TryCast<GameObject>();
            if (p == null) EntryPoint.L.LogWarning($"SIREN 프리팹 없음: {PREFAB} (번들 bridetia_siren 이 BepInEx/Assets/AssetBundles 에 있는지 확인)");
            return p;
        }

        #region 설정 적용

        /// <summary>
        /// Rebuilds all sirens for the active expedition. Any exception stops setup, keeps whatever
        /// was built so far and is only logged.
        /// </summary>
        public static void Setup()
        {
            try
            {
                // Clear runs first, so calling Setup again never stacks duplicate sirens.
                Clear();
                if (!File.Exists(ConfigPath)) return;
                Config cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                GameData.ExpeditionInTierData ex = RundownManager.ActiveExpedition;
                if (cfg == null || ex == null) return;
                uint layout = ex.LevelLayoutData;

                // Collects every name that any matching group or hide entry needs, so the scene is
                // scanned only once.
                HashSet<string> wanted = new(StringComparer.OrdinalIgnoreCase);
                foreach (Group g in cfg.Groups)
                    if (g.LevelLayout == 0 || g.LevelLayout == layout)
                        foreach (string n in g.ReplaceObjects) wanted.Add(n);
                foreach (Hide h in cfg.HideObjects)
                    if (h.LevelLayout == 0 || h.LevelLayout == layout) wanted.Add(h.Name);
                Dictionary<string, List<Transform>> found = new(StringComparer.OrdinalIgnoreCase);
                if (wanted.Count > 0)
                    foreach (Il2CppObjectBase o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Transform>()))
                    {
                        Transform t = o.TryCast<Transform>();
                        if (t == null || !wanted.Contains(t.name)) continue;
                        if (!found.TryGetValue(t.name, out var l)) found[t.name] = l = new List<Transform>();
                        l.Add(t);
                    }

                // For each found object, collects the transforms animated by its world-event
                // triggers. These are the parts that actually moved, such as a rotating lamp body,
                // and they are preferred over the named root as placement reference.
                Dictionary<string, List<Transform>> pans = new(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in found)
                {
                    List<Transform> list = new();
                    HashSet<nint> seen = new();
                    foreach (Transform root in kv.Value)
                    {
                        // The true argument includes inactive children, so triggers on disabled
                        // parts are still found.
                        foreach (LevelGeneration.LG_WorldEventAnimationTrigger trig in root
                            .GetComponentsInChildren<LevelGeneration.LG_WorldEventAnimationTrigger>(true))
                        {
                            if (trig.m_animationsOnTrigger == null) continue;
                            foreach (LevelGeneration.LG_AnimationSequencer seq in trig.m_animationsOnTrigger)
                                CollectAnimators(seq, list, seen, 0);
                        }
                    }
                    if (list.Count > 0)
                    {
                        pans[kv.Key] = list;
                        foreach (Transform t in list)
                        {
                            Vector3 p = t.position;
                            EntryPoint.L.LogInfo($"SIREN '{kv.Key}' 이 돌리던 몸체 '{t.name}' " +
                                                 $"({p.x:F2},{p.y:F2},{p.z:F2}) " +
                                                 $"조명 {t.GetComponentsInChildren<LevelGeneration.LG_Light>(true).Length}개");
                        }
                    }
                }

                // Groups are built off. Lights stay disabled until an event calls SetOn.
                foreach (Group g in cfg.Groups)
                {
                    if (g.LevelLayout != 0 && g.LevelLayout != layout) continue;
                    Running run = new() { Def = g };
                    foreach (string name in g.ReplaceObjects)
                        if ((pans.TryGetValue(name, out List<Transform> direct) || found.TryGetValue(name, out direct)))
                            foreach (Transform t in direct)
                                foreach (Vector3 lamp in LampCenters(t))
                                    SpawnOnNearestWall(run, lamp, $"{name} 램프 자리");
                    foreach (Pos p in g.Positions)
                    {
                        Vector3 pos = new(p.x, p.y, p.z);
                        Vector3 normal = new(p.nx, p.ny, p.nz);
                        // Upright sirens are pushed 0.14 along the normal so the standing body
                        // clears the surface. TestSpawn uses the same offset.
                        if (p.Upright && normal.sqrMagnitude > 0.01f) pos += normal.normalized * 0.14f;
                        Spawn(run, pos, PosRotation(p), "지정 좌표");
                    }
                    s_groups[g.Name] = run;
                    EntryPoint.L.LogInfo($"SIREN 그룹 '{g.Name}' 경광등 {run.Items.Count}개 준비 (꺼짐)");
                }

                foreach (Hide hd in cfg.HideObjects)
                {
                    if (hd.LevelLayout != 0 && hd.LevelLayout != layout) continue;
                    // Hide names were part of the scan, so a miss here means no object with that
                    // name exists in the scene.
                    if (!found.TryGetValue(hd.Name, out List<Transform> targets))
                        EntryPoint.L.LogWarning($"SIREN 숨길 오브젝트 '{hd.Name}' 없음");
                    else
                    {
                        foreach (Transform t in targets) HideObject(t);
                        // The animated parts found under a hidden object are hidden as well, even
                        // if they sit outside its hierarchy.
                        if (pans.TryGetValue(hd.Name, out List<Transform> panners)) foreach (Transform t in panners) HideObject(t);
                    }
                }
            }
            catch (Exception e) { EntryPoint.L.LogError($"SIREN 설정 실패: {e.Message}"); }
        }

        /// <summary>
        /// Returns the centre of the combined renderer bounds, or the transform position when there
        /// are no renderers. Nothing in this class calls it.
        /// </summary>
        private static Vector3 VisualCenter(Transform t)
        {
            Il2CppArrayBase<Renderer> renderers = t.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0) return t.position;
            Bounds b = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);
            EntryPoint.L.LogInfo($"SIREN '{t.name}' 모델 중심 {b.center.x:F2},{b.center.y:F2},{b.center.z:F2} 크기 {b.size.x:F2}x{b.size.y:F2}x{b.size.z:F2}");
            return b.center;
        }

        /// <summary>
        /// Splits the renderers under t into clusters and returns one centre per cluster, so one
        /// object with several lamps gets several sirens. A renderer joins the first cluster whose
        /// current centre lies within 3 m (squared distance under 9) of its own centre, and the
        /// cluster then grows to enclose it. For example, centres at x = 0, 2 and 10 give two
        /// clusters. With no renderers, the transform position is used.
        /// </summary>
        private static List<Vector3> LampCenters(Transform t)
        {
            List<Vector3> list = new();
            List<Bounds> groups = new();
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
            {
                Bounds b = r.bounds;
                int g = -1;
                for (int i = 0; i < groups.Count; i++)
                    if ((groups[i].center - b.center).sqrMagnitude < 9f) { g = i; break; }
                if (g < 0) groups.Add(b); else { Bounds m = groups[g]; m.Encapsulate(b); groups[g] = m; }
            }
            foreach (Bounds b in groups)
            {
                list.Add(b.center);
                EntryPoint.L.LogInfo($"SIREN '{t.name}' 램프 중심 {b.center.x:F2},{b.center.y:F2},{b.center.z:F2} 크기 {b.size.x:F2}x{b.size.y:F2}x{b.size.z:F2}");
            }
            if (list.Count == 0) list.Add(t.position);
            return list;
        }

        /// <summary>
        /// Depth-first walk over nested animation sequencers that collects each distinct animator
        /// transform once. seen holds native pointers, the direct self-reference is skipped, and
        /// depth is capped at 8, which keeps longer cycles from recursing forever.
        /// </summary>
        private static void CollectAnimators(LevelGeneration.LG_AnimationSequencer seq, List<Transform> list, HashSet<nint> seen, int depth)
        {
            if (seq == null || depth > 8) return;
            if (seq.m_animator != null && seen.Add(seq.m_animator.transform.Pointer))
                list.Add(seq.m_animator.transform);
            if (seq.m_sequence == null) return;
            foreach (LevelGeneration.LG_AnimationSequencerData d in seq.m_sequence)
            {
                LevelGeneration.LG_AnimationSequencer c = d?.AnimationSequence;
                if (c != null && c.Pointer != seq.Pointer) CollectAnimators(c, list, seen, depth + 1);
            }
        }

        /// <summary>
        /// Looks for the nearest wall around a point and mounts a siren on it. If there is no wall
        /// it tries the ceiling, and if there is no ceiling either it uses the point itself.
        /// </summary>
        private static void SpawnOnNearestWall(Running run, Vector3 at, string what)
        {
            float dist = 2f;
            Vector3 hit = at, normal = Vector3.zero;
            // Casts eight horizontal rays, one every 45°. Each accepted hit shortens dist, so
            // later rays only count if they hit closer, and the closest wall within 2 m wins.
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                // Only near-vertical surfaces count as walls, meaning normals whose y component is
                // below 0.5 in absolute value. Floors and ceilings are ignored here.
                if (Physics.Raycast(at, dir, out RaycastHit h, dist) && Mathf.Abs(h.normal.y) < 0.5f)
                {
                    dist = h.distance;
                    hit = h.point;
                    normal = h.normal;
                }
            }
            if (normal != Vector3.zero)
            {
                // Drops any vertical tilt from the normal so the siren faces straight out from the
                // wall.
                Vector3 planar = Vector3.ProjectOnPlane(normal, Vector3.up);
                Vector3 n = planar.normalized;
                // Keeps the lamp's own height and takes only the wall's x and z. The 1 cm offset
                // along the normal avoids z-fighting with the wall surface.
                Vector3 pos = new Vector3(hit.x, at.y, hit.z) + n * 0.01f;
                Spawn(run, pos, SurfaceRotation(n, 0f), $"{what}, 벽 {dist:F2}m 앞에 붙임");
                return;
            }
            if (Physics.Raycast(at, Vector3.up, out RaycastHit ceiling, 2f))
            {
                // A 180° pitch hangs the siren upside down, with its base touching the ceiling
                // point.
                Spawn(run, ceiling.point + Vector3.down * 0.01f, Quaternion.Euler(180f, 0f, 0f), $"{what}, 천장 {ceiling.distance:F2}m 위에 거꾸로");
                return;
            }
            Spawn(run, at, Quaternion.identity, what + ", 가까운 벽·천장 없음");
        }

        /// <summary>
        /// Turns a config position into a rotation. A normal with squared length above 0.01 wins.
        /// Otherwise the rotation is yaw RotY, flipped upside down when Ceiling is set.
        /// </summary>
        private static Quaternion PosRotation(Pos p)
        {
            Vector3 n = new(p.nx, p.ny, p.nz);
            if (n.sqrMagnitude > 0.01f)
            {
                if (!p.Upright) return SurfaceRotation(n.normalized, p.RotY);
                return UprightRotation(n.normalized, p.RotY);
            }
            return Quaternion.Euler(p.Ceiling ? 180f : 0f, p.RotY, 0f);
        }

        /// <summary>
        /// Maps the prefab's up axis onto the surface normal and then turns it by spin degrees
        /// around that normal, so the siren lies on the surface.
        /// </summary>
        private static Quaternion SurfaceRotation(Vector3 normal, float spin)
        {
            return Quaternion.AngleAxis(spin, normal) * Quaternion.FromToRotation(Vector3.up, normal);
        }

        /// <summary>
        /// Keeps the siren vertical and faces it along the horizontal part of the normal, then adds
        /// spin degrees of yaw. A normal that is nearly vertical has no usable horizontal part and
        /// falls back to world forward.
        /// </summary>
        private static Quaternion UprightRotation(Vector3 normal, float spin)
        {
            Vector3 forward = Vector3.ProjectOnPlane(normal, Vector3.up);
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            return Quaternion.AngleAxis(spin, Vector3.up) * Quaternion.LookRotation(forward.normalized, Vector3.up);
        }

        /// <summary>
        /// Switches off both the game's LG_Light components and plain Unity lights before
        /// deactivating the object. Each LG_Light call is guarded on its own, so one failure does
        /// not stop the others, and only the successful calls are counted.
        /// </summary>
        private static void HideObject(Transform t)
        {
            int off = 0;
            foreach (LevelGeneration.LG_Light l in t.GetComponentsInChildren<LevelGeneration.LG_Light>(true))
            {
                try { l.SetEnabled(false); off++; } catch { }
            }
            foreach (Light l in t.GetComponentsInChildren<Light>(true)) l.enabled = false;
            t.gameObject.SetActive(false);
            Vector3 p = t.position;
            EntryPoint.L.LogInfo($"SIREN 기존 '{t.name}' 숨김 ({p.x:F1},{p.y:F1},{p.z:F1}, LG_Light {off}개 끔)");
        }

        /// <summary>
        /// Instantiates one siren for a run, builds its lights in the off state and adds it to
        /// run.Items. Nothing happens when the prefab is not loaded.
        /// </summary>
        private static void Spawn(Running run, Vector3 pos, Quaternion rot, string what)
        {
            GameObject p = Prefab();
            if (p == null) return;
            GameObject go = UnityEngine.Object.Instantiate(p, pos, rot);
            // The index in the name is the item count before this item is added, which gives 0, 1,
            // 2 and so on within a group.
            go.name = $"Bridetia_Siren_{run.Def.Name}_{run.Items.Count}";
            // Scale is applied only when it is positive and differs from 1. A zero or negative
            // value leaves the prefab size as it is.
            if (run.Def.Scale > 0f && Math.Abs(run.Def.Scale - 1f) > 0.001f) go.transform.localScale = Vector3.one * run.Def.Scale;
            Recolor(go, run.Def.LensColor);

            Instance it = new() { Root = go, Rotor = go.transform.Find("Rotor") };
            // Without a Rotor child the whole siren object rotates in Tick.
            if (it.Rotor == null)
            {
                EntryPoint.L.LogWarning("SIREN 프리팹에 Rotor 없음");
                it.Rotor = go.transform;
            }

            Color col = new(run.Def.Color.r, run.Def.Color.g, run.Def.Color.b);
            // Beams ≥ 4 visits LightPoint_0..3. Lower values step by 2 and visit only 0 and 2.
            // Missing points are skipped, and their Target entries are skipped with them, so the
            // lists stay aligned.
            int step = run.Def.Beams >= 4 ? 1 : 2;
            for (int i = 0; i < 4; i += step)
            {
                Transform lp = it.Rotor.Find($"LightPoint_{i}");
                if (lp == null) continue;
                it.Lights.Add(MakeLight(lp, LightType.Spot, col, run.Def.Intensity, run.Def.Range, run.Def.SpotAngle));
                it.Target.Add(run.Def.Intensity);
            }

            // The glow point light is added only when both its intensity and its range are
            // positive, and it sits at the rotor origin.
            if (run.Def.GlowIntensity > 0f && run.Def.GlowRange > 0f)
            {
                it.Lights.Add(MakeLight(it.Rotor, LightType.Point, col, run.Def.GlowIntensity, run.Def.GlowRange, 0f));
                it.Target.Add(run.Def.GlowIntensity);
            }

            run.Items.Add(it);
            EntryPoint.L.LogInfo($"SIREN '{run.Def.Name}' 경광등 붙임 ({what}) {pos.x:F1},{pos.y:F1},{pos.z:F1}, 조명 {it.Lights.Count}개");
        }

        /// <summary>
        /// Creates a child light object at the parent's origin with the parent's orientation,
        /// because the local pose is kept. A spot beam therefore points along the light point's
        /// forward axis and turns with the rotor. Shadows are off, and a ClusteredLight is added so
        /// the game's renderer picks the light up.
        /// </summary>
        private static Light MakeLight(Transform parent, LightType type, Color color, float intensity, float range, float angle)
        {
            GameObject o = new(type == LightType.Spot ? "SirenBeam" : "SirenGlow");
            o.transform.SetParent(parent, false);
            Light l = o.AddComponent<Light>();
            l.type = type;
            l.color = color;
            l.intensity = intensity;
            l.range = range;
            if (type == LightType.Spot) l.spotAngle = angle;
            l.shadows = LightShadows.None;
            try { o.AddComponent<ClusteredLight>(); }
            catch (Exception e) { EntryPoint.L.LogWarning($"SIREN ClusteredLight 붙이기 실패: {e.Message}"); }
            // Lights start disabled. SetOn is what switches them on.
            l.enabled = false;
            return l;
        }

        /// <summary>
        /// Tints only materials whose name contains "Lens", ignoring case. The colour gets 0.85
        /// alpha and an emission at three times the colour, so the default (1, 0.05, 0.03) glows at
        /// (3, 0.15, 0.09).
        /// </summary>
        private static void Recolor(GameObject go, Col c)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.materials)
                {
                    if (m == null) continue;
                    if (!s_loggedMat)
                    {
                        s_loggedMat = true;
                        EntryPoint.L.LogInfo($"SIREN 재질 '{m.name}' 셰이더 '{(m.shader != null ? m.shader.name : "없음")}'");
                    }
                    // The first material found is logged before this filter, so that diagnostic
                    // can name a non-lens material.
                    if (m.name.IndexOf("Lens", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Color lens = new(c.r, c.g, c.b, .85f);
                    if (m.HasProperty("_Color")) m.SetColor("_Color", lens);
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(c.r * 3, c.g * 3, c.b * 3));
                    m.EnableKeyword("_EMISSION");
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                }
        }
        #endregion

        /// <summary>
        /// Handles the siren world event. An empty or whitespace filter switches every group,
        /// otherwise only the group with that name, ignoring case. Enabled decides between on and
        /// off.
        /// </summary>
        public static void OnEvent(GameData.WardenObjectiveEventData e)
        {
            string filter = e.WorldEventObjectFilter?.Trim() ?? "";
            foreach (Running run in s_groups.Values)
            {
                if (filter.Length > 0 && !string.Equals(run.Def.Name, filter, StringComparison.OrdinalIgnoreCase)) continue;
                SetOn(run, e.Enabled);
                EntryPoint.L.LogInfo($"SIREN '{run.Def.Name}' {(e.Enabled ? "켬" : "끔")}");
            }
        }

        /// <summary>
        /// Applies an on or off state to every light of a run and forwards it to the
        /// clustered-light system. Fade and OnAt reset only on an off-to-on change, so a repeated
        /// "on" event does not restart the fade.
        /// </summary>
        private static void SetOn(Running run, bool on)
        {
            bool was = run.On;
            run.On = on;
            if (on && !was)
            {
                run.OnAt = Time.time;
                run.Fading = run.Def.FadeIn > 0f;
            }

            foreach (Instance it in run.Items)
            {
                for (int i = 0; i < it.Lights.Count; i++)
                {
                    Light l = it.Lights[i];
                    if (l == null) continue;
                    // On the rising edge, intensity starts at 0 when a fade will ramp it up, and
                    // at full target otherwise.
                    if (on && !was && i < it.Target.Count) l.intensity = run.Fading ? 0f : it.Target[i];
                    l.enabled = on;
                    ClusteredLight cl = l.GetComponent<ClusteredLight>();
                    if (!s_loggedLight && on)
                    {
                        s_loggedLight = true;
                        EntryPoint.L.LogInfo($"SIREN 조명 상태: ClusteredLight {(cl == null ? "없음" : "있음")}, CLLight {(cl?.CLLight == null ? "없음" : "있음")}");
                    }
                    // The backing clustered light also gets the on state and a data refresh, since
                    // enabling the Unity Light alone may not reach it. Failures are ignored.
                    try { if (cl?.CLLight != null) { cl.CLLight.m_isOn = on; cl.CLLight.UpdateData(); } } catch { }
                }
            }
        }

        #region 돌림·키고 끄기

        /// <summary>
        /// Advances all running sirens by Time.deltaTime and polls the debug keys, so it expects
        /// one call per frame.
        /// </summary>
        internal static void Tick()
        {
            float dt = Time.deltaTime;

            void Spin(Running run)
            {
                // Turns off runs whose Until time has passed. Otherwise it rotates the rotors and
                // applies brightness while the ramp is active.
                if (run == null || !run.On) return;
                if (Time.time >= run.Until) { SetOn(run, false); return; }
                float age = Time.time - run.OnAt;
                float spinGain = run.Def.SpinUp >= 0f ? run.Def.SpinUp : run.Def.FadeIn;
                // Spin speed ramps in over SpinUp seconds, or FadeIn seconds when SpinUp is
                // negative. For example, with FadeIn 3, age 1.5 gives Smooth01(0.5) = 0.5, so a
                // rate of 190°/s becomes 95°/s.
                float spin = spinGain > 0f ? Smooth01(age / spinGain) : 1f;
                float bright = 1f;
                if (run.Fading)
                {
                    bright = Smooth01(age / run.Def.FadeIn);
                    if (bright >= 1f) run.Fading = false;
                }
                // Intensities are written while fading and for another 0.5 s after FadeIn. That
                // last pass sets the exact target values, and after it the intensities are left
                // alone.
                bool dim = run.Fading || (bright >= 1f && age < run.Def.FadeIn + 0.5f);

                foreach (Instance it in run.Items)
                {
                    if (it.Rotor != null) it.Rotor.Rotate(0f, run.Def.DegPerSec * spin * dt, 0f, Space.Self);

                    if (dim)
                    {
                        for (int i = 0; i < it.Lights.Count && i < it.Target.Count; i++)
                        {
                            Light l = it.Lights[i];
                            if (l == null) continue;
                            float want = it.Target[i] * bright;
                            // Changes below 0.0005 are skipped so that unchanged lights do not
                            // trigger a clustered-light data update.
                            if (Mathf.Abs(l.intensity - want) < 0.0005f) continue;
                            l.intensity = want;
                            if (!s_clCache.TryGetValue(l.Pointer, out ClusteredLight cl) || cl == null)
                                s_clCache[l.Pointer] = cl = l.GetComponent<ClusteredLight>();
                            try { cl?.CLLight?.UpdateData(); } catch { }
                        }
                    }
                    // Every light gets its transform pushed on every frame, because the rotor has
                    // just moved it.
                    foreach (Light l in it.Lights)
                    {
                        if (l == null) continue;
                        if (!s_clCache.TryGetValue(l.Pointer, out ClusteredLight cl) || cl == null)
                            s_clCache[l.Pointer] = cl = l.GetComponent<ClusteredLight>();
                        try { cl?.CLLight?.UpdateTransform(); } catch { }
                    }
                }
            }

            foreach (Running run in s_groups.Values) Spin(run);
            Spin(s_test);

            // The debug keys act only when the TearTestKey setting exists and is true. F10 places
            // a test siren, F11 logs nearby objects and F9 deletes the aimed test siren.
            if (EntryPoint.TearTestKey != null && EntryPoint.TearTestKey.Value && Input.GetKeyDown(KeyCode.F10)) TestSpawn();
            if (EntryPoint.TearTestKey != null && EntryPoint.TearTestKey.Value && Input.GetKeyDown(KeyCode.F11)) DumpNear();
            if (EntryPoint.TearTestKey != null && EntryPoint.TearTestKey.Value && Input.GetKeyDown(KeyCode.F9)) DeleteAimed();
        }

        /// <summary>
        /// Test placements are saved beside SirenProps.json.
        /// </summary>
        private static string PlacedPath => Path.Combine(Path.GetDirectoryName(ConfigPath) ?? "", "SirenPlaced.json");

        /// <summary>
        /// Returns the zone alias of the Reality course node within 4 units of pos, or -1 when
        /// there is no node or the lookup throws.
        /// </summary>
        private static int ZoneAt(Vector3 pos)
        {
            try
            {
                if (AIGraph.AIG_CourseNode.TryGetCourseNode(eDimensionIndex.Reality, pos, 4f, out AIGraph.AIG_CourseNode node))
                {
                    if (node?.m_zone != null)
                    {
                        return node.m_zone.Alias;
                    }
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Rewrites the whole placement list on every change. Root is skipped through its
        /// JsonIgnore, and write errors are only logged.
        /// </summary>
        private static void SavePlaced()
        {
            try
            {
                var o = new JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(PlacedPath, JsonSerializer.Serialize(s_placed, o));
            }
            catch (Exception e) { EntryPoint.L.LogWarning($"SIREN 위치 저장 실패: {e.Message}"); }
        }

        /// <summary>
        /// Deletes the test siren closest to where the player is aiming.
        /// </summary>
        private static void DeleteAimed()
        {
            try
            {
                if (s_placed.Count == 0) return;
                if (!Player.PlayerManager.TryGetLocalPlayerAgent(out Player.PlayerAgent agent) || agent == null) return;
                Transform cam = Camera.main != null ? Camera.main.transform : agent.FPSCamera.transform;

                // The aim point is the first hit within 40 m, or a point 3 m ahead of the camera
                // when nothing is hit.
                Vector3 aim = cam.position + cam.forward * 3f;
                if (Physics.Raycast(cam.position, cam.forward, out RaycastHit h, 40f)) aim = h.point;

                int bestIdx = -1;
                float best = 1.5f;
                for (int i = 0; i < s_placed.Count; i++)
                {
                    Placed p = s_placed[i];
                    if (p.Root == null) continue;
                    Vector3 pos = p.Root.transform.position;
                    // With a unit forward vector, the length of this cross product is the siren's
                    // perpendicular distance from the view ray's line. A siren can therefore be
                    // picked either near the aim point or anywhere along the line of sight, and
                    // the line also extends behind the camera.
                    Vector3 cross = Vector3.Cross(cam.forward, pos - cam.position);
                    float line = cross.magnitude;
                    float d = Mathf.Min(Vector3.Distance(pos, aim), line);
                    if (d < best) { best = d; bestIdx = i; }
                }
                if (bestIdx < 0) { EntryPoint.L.LogInfo("SIREN F9 지울 시험 경광등 없음 (조준점 1.5m 안)"); return; }

                Placed p0 = s_placed[bestIdx];
                // The instance is also removed from the test run, so Tick and SetOn no longer
                // touch its destroyed lights.
                if (s_test != null) s_test.Items.RemoveAll(it => it.Root == p0.Root);
                UnityEngine.Object.Destroy(p0.Root);
                s_placed.RemoveAt(bestIdx);
                SavePlaced();
                EntryPoint.L.LogInfo($"SIREN F9 삭제 ZONE {p0.Zone} ({p0.x:F2},{p0.y:F2},{p0.z:F2}), 남은 {s_placed.Count}개");
            }
            catch (Exception e) { EntryPoint.L.LogError($"SIREN F9 실패: {e.Message}"); }
        }

        /// <summary>
        /// Places a test siren where the camera points, using the first config group's settings,
        /// and switches it on at once.
        /// </summary>
        private static void TestSpawn()
        {
            try
            {
                if (!Player.PlayerManager.TryGetLocalPlayerAgent(out Player.PlayerAgent agent) || agent == null) return;
                Transform cam = Camera.main != null ? Camera.main.transform : agent.FPSCamera.transform;

                Vector3 pos = cam.position + cam.forward * 3f;
                Vector3 normal = Vector3.up;
                // On a hit, the siren sits 1 cm off the surface, facing the surface normal. With
                // no hit within 30 m, it floats 3 m ahead of the camera, facing up.
                if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 30f))
                {
                    pos = hit.point + hit.normal * 0.01f;
                    normal = hit.normal;
                }

                Group def = null;
                try
                {
                    if (File.Exists(ConfigPath))
                    {
                        // The config is read again on every press, and the first group is taken
                        // whatever its LevelLayout. Without a file, default Group values are used.
                        Config cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                        if (cfg != null && cfg.Groups.Count > 0) def = cfg.Groups[0];
                    }
                }
                catch (Exception e) { EntryPoint.L.LogWarning($"SIREN F10 설정 읽기 실패: {e.Message}"); }

                // The run is created already On, so the SetOn call below sees no off-to-on change.
                // OnAt stays 0, which makes test sirens start at full spin and with their lights
                // already at full intensity.
                s_test ??= new Running { Def = def ?? new Group(), On = true };
                if (def != null) s_test.Def = def;

                // Holding Shift stands the siren upright against the surface. Without Shift it
                // lies flat on the surface.
                bool wall = Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift);
                // The record stores the surface point before the 0.14 upright push, along with the
                // flag. Setup's Positions handling applies the same push, so coordinates copied
                // from this file reproduce the placement.
                Placed p = new() { x = pos.x, y = pos.y, z = pos.z, nx = normal.x, ny = normal.y, nz = normal.z, Upright = wall, Zone = ZoneAt(pos) };
                if (wall) pos += normal * 0.14f;
                Spawn(s_test, pos, wall ? UprightRotation(normal, 0f) : SurfaceRotation(normal, 0f), wall ? "Shift+F10 시험 (세움)" : "F10 시험 (면에 붙임)");
                p.Root = s_test.Items[s_test.Items.Count - 1].Root;
                s_placed.Add(p);

                s_test.Until = float.MaxValue;
                SetOn(s_test, true);
                SavePlaced();

                EntryPoint.L.LogInfo($"SIREN F10 #{s_placed.Count} ZONE {p.Zone} ({p.x:F2},{p.y:F2},{p.z:F2}) 면 방향 nx {normal.x:F2} ny {normal.y:F2} nz {normal.z:F2}{(wall ? " 세움" : "")}");
            }
            catch (Exception e) { EntryPoint.L.LogError($"SIREN F10 실패: {e.Message}"); }
        }

        /// <summary>
        /// Logs renderers whose bounds lie within 2 m of the aim point, lights within 2 m and
        /// animators within 3 m. It is used to find object names for the config.
        /// </summary>
        private static void DumpNear()
        {
            try
            {
                if (!Player.PlayerManager.TryGetLocalPlayerAgent(out Player.PlayerAgent agent) || agent == null) return;
                Transform cam = Camera.main != null ? Camera.main.transform : agent.FPSCamera.transform;
                Vector3 c = cam.position + cam.forward * 3f;
                if (Physics.Raycast(cam.position, cam.forward, out RaycastHit rh, 40f)) c = rh.point;
                EntryPoint.L.LogInfo($"NEARDUMP 중심 {c.x:F2},{c.y:F2},{c.z:F2}");

                // The seen set is shared across all three scans, so a transform is logged once,
                // under the first kind that reaches it.
                DumpContext ctx = new() { seen = new HashSet<nint>(), center = c };
                foreach (Il2CppObjectBase obj in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Renderer>()))
                {
                    Renderer r = obj.TryCast<Renderer>();
                    if (r == null) continue;
                    if (r.bounds.SqrDistance(c) < 4f) Dump(r, "renderer", ref ctx);
                }
                foreach (Il2CppObjectBase obj in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Light>()))
                {
                    Light l = obj.TryCast<Light>();
                    if (l == null) continue;
                    if ((l.transform.position - c).sqrMagnitude < 4f) Dump(l, "light", ref ctx);
                }
                foreach (Il2CppObjectBase obj in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Animator>()))
                {
                    Animator a = obj.TryCast<Animator>();
                    if (a == null) continue;
                    if ((a.transform.position - c).sqrMagnitude < 9f) Dump(a, "animator", ref ctx);
                }
            }
            catch (Exception e) { EntryPoint.L.LogError($"NEARDUMP 실패: {e.Message}"); }
        }

        private struct DumpContext { public HashSet<nint> seen; public Vector3 center; }
        /// <summary>
        /// Logs one component as a path of up to five ancestor names, its active state, position
        /// and distance from the centre. For renderers it adds the mesh name, material names and
        /// bounds size.
        /// </summary>
        private static void Dump(Component comp, string kind, ref DumpContext ctx)
        {
            if (comp == null) return;
            Transform t = comp.transform;
            if (!ctx.seen.Add(t.Pointer)) return;
            string path = t.name;
            Transform p = t.parent;
            for (int i = 0; i < 5 && p != null; p = p.parent, i++) path = p.name + "/" + path;
            Vector3 pos = t.position;

            string extra = "";
            try
            {
                MeshFilter mf = comp.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null) extra += $" mesh '{mf.sharedMesh.name}'";
                Renderer r = comp.TryCast<Renderer>();
                if (r != null)
                {
                    Il2CppReferenceArray<Material> mats = r.sharedMaterials;
                    List<string> names = new();
                    if (mats != null) foreach (Material m in mats) if (m != null) names.Add(m.name);
                    extra += $" mats [{string.Join(", ", names)}] size {r.bounds.size.x:F2}x{r.bounds.size.y:F2}x{r.bounds.size.z:F2}";
                }
            }
            catch { }
            EntryPoint.L.LogInfo($"NEARDUMP {kind} \"{path}\" active {t.gameObject.activeInHierarchy} pos {pos.x:F2},{pos.y:F2},{pos.z:F2} dist {Vector3.Distance(pos, ctx.center):F2}{extra}");
        }
        #endregion

        /// <summary>
        /// Destroys every spawned group and test siren and empties all runtime state. The saved
        /// placement file is not changed.
        /// </summary>
        public static void Clear()
        {
            foreach (Running run in s_groups.Values)
                foreach (Instance it in run.Items)
                    if (it.Root != null) UnityEngine.Object.Destroy(it.Root);
            s_groups.Clear();
            s_clCache.Clear();
            if (s_test != null) foreach (Instance it in s_test.Items) if (it.Root != null) UnityEngine.Object.Destroy(it.Root);
            s_test = null;
            s_placed.Clear();
        }
    }
}
