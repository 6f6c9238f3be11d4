/*
 * Attaches per-enemy body variants when an enemy spawns and animates them after each frame.
 * OnSpawn matches the enemy's data ID against the configured body rules. It then walks the holder
 * prefab's direct children to swap skinned meshes, toggle named renderers and clone bone-attached
 * parts, and records what it touched in an Inst kept in s_list. LateTick walks s_list each frame:
 * it syncs the hung parts' visibility with the body, bends the neck and head bones, and simulates
 * swinging strands, either as one pendulum or through Chain for four-segment chains. Both methods
 * share s_list and the s_mats material cache, which Clear empties.
 */
using System;
using System.Collections.Generic;
using Enemies;
using Agents;
using GTFO.API;
using UnityEngine;
using UnityEngine.Rendering;

namespace WorldEventAnimControl
{
    /// <summary>
    /// 生物体变异。按 EnemyDataID 找到规则,从持有物 prefab 里取件:
    /// "Body"/"BodyShadow" 换掉同名渲染器的 Mesh(骨骼数须一致);"Cap+"/"Cap-" 开关同名渲染器;
    /// 名字带 '@' 的件按 '@' 之后('#' 之前)的骨名复制一份挂到该骨骼上,材质换成游戏材质的拷贝。
    /// "Strand" 开头的挂件每帧按重力、阻尼与地板摆动;带 Seg0..Seg3 的走段链。
    /// </summary>
    internal static class EnemyBody
    {
        /// <summary>
        /// Simulation state for one swinging part. Seg, P and Q are allocated only when Seg0
        /// through Seg3 all exist; otherwise the part swings as one rigid pendulum using Tip and
        /// Prev.
        /// </summary>
        private sealed class Strand
        {
            public Transform T;           // 挂点(挂进了宿主骨骼)
            public Vector3 Tip;           // 末节尖端
            /// <summary>
            /// Tip position from the previous tick, so Tip minus Prev is the Verlet velocity.
            /// </summary>
            public Vector3 Prev;
            /// <summary>
            /// False until the first tick seeds the points hanging straight down from the pivot.
            /// </summary>
            public bool Init;
            public Quaternion Twist;      // 随机的绕竖轴扭转
            // 段链 Seg0..Seg3
            public Transform[] Seg;
            public Vector3[] P;           // 位置
            public Vector3[] Q;           // 前一帧的位置(算速度)
        }

        /// <summary>
        /// Everything OnSpawn changed on one enemy, kept so LateTick can animate and hide it later.
        /// </summary>
        private sealed class Inst
        {
            public EnemyAgent E;
            public CreatureShared.BodyRule R;
            /// <summary>
            /// Renderer whose visibility drives every Extra renderer; falls back to the rule's
            /// BodyRenderer when no "Body" mesh was swapped.
            /// </summary>
            public SkinnedMeshRenderer Body;
            public Transform Neck, Head;   // 颈的后仰(NeckBack)+ 头的后仰/抖动/侧倾(HeadBack/HeadJitter/HeadRoll)
            /// <summary>
            /// Random offset in [0,100) that puts different enemies' Perlin head noise out of
            /// phase.
            /// </summary>
            public float Seed;
            public readonly List<Renderer> Extra = new List<Renderer>();
            public readonly List<Strand> Strands = new List<Strand>();
        }

        private static readonly List<Inst> s_list = new List<Inst>();
        // 按 "载体材质名|游戏材质实例" 缓存的材质拷贝
        private static readonly Dictionary<string, Material> s_mats = new Dictionary<string, Material>();

        /// <summary>
        /// Drops all tracked enemies and cached material copies; otherwise entries leave s_list
        /// only inside LateTick.
        /// </summary>
        public static void Clear() { s_list.Clear(); s_mats.Clear(); }

        public static void OnSpawn(EnemyAgent e)
        {
            CreatureShared.Config c = CreatureShared.Cfg;
            if (!c.Enabled || c.Bodies == null) return;
            CreatureShared.BodyRule rule = null;
            // The first rule whose EnemyIDs contains the ID wins, and later matching rules are
            // ignored.
            foreach (var b in c.Bodies)
                if (b.EnemyIDs != null && b.EnemyIDs.Contains(e.EnemyDataID)) { rule = b; break; }
            if (rule == null) return;
            // An enemy already tracked is skipped, so a repeated spawn call does not hang its
            // parts twice.
            foreach (var x in s_list) if (x.E != null && x.E.Pointer == e.Pointer) return;

            var holder = GTFO.API.AssetAPI.GetLoadedAsset(rule.Holder)?.TryCast<GameObject>();
            if (holder == null) { CreatureShared.Warn($"body {rule.Name}: holder '{rule.Holder}' not in the bundles (bridetia_enemyfx missing?)"); return; }

            // Name lookup over all skinned renderers, inactive ones included; on duplicate names
            // the first one found is kept.
            var clones = new Dictionary<string, SkinnedMeshRenderer>();
            foreach (var r in e.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r != null && !clones.ContainsKey(r.name)) clones[r.name] = r;
            var bones = CreatureShared.Bones(e);
            var inst = new Inst { E = e, R = rule, Seed = UnityEngine.Random.value * 100f };
            // Base material for every hung part; if the named renderer is absent this is null and
            // GameMaterial leaves the carrier materials unchanged.
            Material gutMat = clones.TryGetValue(rule.GutMaterialFrom, out var gutSkin) ? gutSkin.sharedMaterial : null;

            int swapped = 0, caps = 0, parts = 0;
            Transform root = holder.transform;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                string n = child.name;
                if (n == "Body" || n == "BodyShadow")
                {
                    var src = child.GetComponent<SkinnedMeshRenderer>();
                    string targetName = n == "Body" ? rule.BodyRenderer : rule.ShadowRenderer;
                    if (src == null || src.sharedMesh == null) continue;
                    if (!clones.TryGetValue(targetName, out var clone) || clone.sharedMesh == null) continue;
                    // Only sharedMesh is replaced and the renderer keeps its existing bones, so
                    // the bind pose counts must match.
                    if (clone.sharedMesh.bindposes.Length != src.sharedMesh.bindposes.Length)
                    { CreatureShared.Warn($"body {rule.Name}: {targetName} has {clone.sharedMesh.bindposes.Length} bones, the new mesh {src.sharedMesh.bindposes.Length} - not swapped"); continue; }
                    clone.sharedMesh = src.sharedMesh;
                    swapped++;
                    if (n == "Body") inst.Body = clone;
                }
                else if (n.StartsWith("Cap+") || n.StartsWith("Cap-"))   // 帽子类:按 '+'/'-' 开关同名渲染器
                {
                    // Substring(4) strips the prefix, e.g. "Cap-Helmet" turns renderer "Helmet"
                    // off; index 3 holds the sign. Hiding only disables the renderer, while
                    // showing also activates its GameObject.
                    if (clones.TryGetValue(n.Substring(4), out var cap))
                    {
                        bool show = n[3] == '+'; cap.enabled = show;
                        if (show) cap.gameObject.SetActive(true);
                        caps++;
                    }
                }
                else if (n.Contains("@"))
                {
                    // The bone name is the text after the first '@' up to any '#'. For example,
                    // "Spike@Head#2" hangs on bone "Head", so several parts can share one bone
                    // under distinct names.
                    string boneName = n.Substring(n.IndexOf('@') + 1);
                    int hash = boneName.IndexOf('#');
                    if (hash >= 0) boneName = boneName.Substring(0, hash);
                    if (!bones.TryGetValue(boneName, out var bone)) continue;
                    // Cloned under the bone with the prefab child's local transform copied, so the
                    // prefab offset becomes an offset from the bone; the layer is taken from the
                    // bone.
                    var part = UnityEngine.Object.Instantiate(child.gameObject, bone, worldPositionStays: false);
                    part.name = n;
                    part.layer = bone.gameObject.layer;
                    part.transform.localPosition = child.localPosition;
                    part.transform.localRotation = child.localRotation;
                    part.transform.localScale = child.localScale;
                    var parcs = part.GetComponentsInChildren<Renderer>(true);
                    foreach (var r in parcs)
                    {
                        if (r == null) continue;
                        r.sharedMaterial = GameMaterial(r.sharedMaterial, gutMat);
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        r.receiveShadows = true;
                        inst.Extra.Add(r);
                    }
                    if (n.StartsWith("Strand"))
                    {
                        // Random twist about the vertical axis, applied after aiming, so identical
                        // strands are not rotated alike.
                        var s = new Strand { T = part.transform, Twist = UnityEngine.Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.down) };
                        var seg0 = part.transform.Find("Seg0");
                        if (seg0 != null)
                        {
                            s.Seg = new Transform[4];
                            s.Seg[0] = seg0;
                            // Each Seg k is looked up as a child of Seg k-1. A missing link leaves
                            // nulls, and a missing Seg3 drops the chain back to the single
                            // pendulum.
                            for (int k = 1; k < 4; k++) s.Seg[k] = s.Seg[k - 1] != null ? s.Seg[k - 1].Find("Seg" + k) : null;
                            if (s.Seg[3] == null) { s.Seg = null; }
                            else { s.P = new Vector3[4]; s.Q = new Vector3[4]; }
                        }
                        inst.Strands.Add(s);
                    }
                    parts++;
                }
            }
            if (inst.Body == null && clones.TryGetValue(rule.BodyRenderer, out var bodyFallback)) inst.Body = bodyFallback;  // prefab 没有 "Body" 时退回规则指名的那一块
            // A missing Neck or Head leaves the field null, and LateTick skips that bend.
            bones.TryGetValue("Neck", out inst.Neck);
            bones.TryGetValue("Head", out inst.Head);
            s_list.Add(inst);
            CreatureShared.Say($"body {rule.Name} on enemy {e.EnemyDataID} #{((Agents.Agent)e).GlobalID}: {swapped} mesh(es) swapped, {caps} cap(s) switched, {parts} part(s) hung ({inst.Strands.Count} swinging), gut material from '{rule.GutMaterialFrom}' {(gutMat != null ? gutMat.shader?.name : "MISSING")}");
        }

        // 段链:速度(含重力、阻尼)积分后,按段长与地板逐段约束,再把各段摆到位置并朝向下一段。
        private static void Chain(Strand s, Inst x, float floorY, float dt)
        {
            var r = x.R;
            Vector3 pivot = s.T.position;
            // Segment length scales with the pivot's vertical world scale: at scale 1 each of the
            // three links is about 0.267, and tiny scales skip simulation.
            float L = 0.26666668f * s.T.lossyScale.y;
            if (L < 0.003f) return;
            var P = s.P; var Q = s.Q;
            // Reset to a straight vertical line on the first run, or when the tip is more than
            // five segment lengths from the pivot, instead of integrating from stale positions.
            if (!s.Init || (P[3] - pivot).sqrMagnitude > 25f * L * L)
            {
                for (int k = 0; k < 4; k++) { P[k] = pivot + Vector3.down * L * k; Q[k] = P[k]; }
                s.Init = true;
            }
            // Point 0 is pinned to the pivot every frame; only points 1 to 3 are integrated.
            P[0] = pivot;
            // Gravity times dt squared is the Verlet position increment for this frame.
            Vector3 g = Vector3.down * (r.StrandGravity * dt * dt);
            for (int k = 1; k < 4; k++)
            {
                // Velocity is last frame's displacement scaled by StrandDamping, so 1 keeps full
                // momentum and 0 stops it.
                Vector3 v = (P[k] - Q[k]) * r.StrandDamping;
                Q[k] = P[k];
                P[k] += v + g;
            }
            // Four passes, each placing every point exactly L from its parent along the current
            // direction, or straight down if the two coincide, then clamping it at floorY.
            for (int it = 0; it < 4; it++)
                for (int k = 1; k < 4; k++)
                {
                    Vector3 d = P[k] - P[k - 1];
                    float len = d.magnitude;
                    P[k] = len > 1e-5f ? P[k - 1] + d * (L / len) : P[k - 1] + Vector3.down * L;
                    if (P[k].y < floorY) P[k].y = floorY;
                }
            for (int k = 0; k < 4; k++)
            {
                var tr = s.Seg[k];
                if (tr == null) continue;
                tr.position = P[k];
                // The last segment reuses the direction of the one before it, since it has no
                // successor.
                Vector3 dir = k < 3 ? P[k + 1] - P[k] : P[3] - P[2];
                // Segments are aimed by rotating down onto the segment direction, then Twist is
                // applied.
                if (dir.sqrMagnitude > 1e-8f) tr.rotation = UnityEngine.Quaternion.FromToRotation(Vector3.down, dir.normalized) * s.Twist;
            }
        }

        // 以游戏材质为底复制一份,搬入载体材质的贴图与部分数值
        private static Material GameMaterial(Material carrier, Material gameBase)
        {
            // Without either material, the carrier is returned unchanged.
            if (carrier == null || gameBase == null) return carrier;
            string carrierName = carrier.name;
            var baseInst = gameBase.GetInstanceID();
            // The key pairs the carrier name with the base instance, so each carrier/base pair is
            // copied once and shared across enemies.
            var key = carrierName + "|" + baseInst;
            // A destroyed cached material compares equal to null in Unity, so it is rebuilt.
            if (s_mats.TryGetValue(key, out var m) && m != null) return m;
            m = new Material(gameBase) { name = carrier.name + " (game)" };
            // The copy keeps the game shader and settings; only texture and float slots present on
            // both materials are carried over.
            foreach (var p in new[] { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_SSSMap", "_InnerGlowMask" })
                if (m.HasProperty(p) && carrier.HasProperty(p)) m.SetTexture(p, carrier.GetTexture(p));
            foreach (var p in new[] { "_ShadingType", "_Glossiness" })
                if (m.HasProperty(p) && carrier.HasProperty(p)) m.SetFloat(p, carrier.GetFloat(p));
            // When the copy has _Color, it takes the carrier's colour, or white if the carrier has
            // none.
            if (m.HasProperty("_Color")) m.SetColor("_Color", carrier.HasProperty("_Color") ? carrier.GetColor("_Color") : Color.white);
            return s_mats[key] = m;
        }

        public static void LateTick()
        {
            float dt = Time.deltaTime;
            // Nothing runs when time does not advance, e.g. while paused.
            if (dt <= 0f) return;
            // The loop runs backward so RemoveAt inside it does not skip entries.
            for (int k = s_list.Count - 1; k >= 0; k--)
            {
                var x = s_list[k];
                // Any exception while touching this entry's objects removes the entry without
                // stopping the other enemies.
                try
                {
                    // Unity null check: destroyed agents are dropped.
                    if (x.E == null) { s_list.RemoveAt(k); continue; }
                    // 挂件跟着生物体本身的可见状态走
                    bool show = x.Body != null && x.Body.enabled && !x.Body.forceRenderingOff;
                    foreach (var r in x.Extra)
                        if (r != null && r.enabled != show) r.enabled = show;
                    // Hidden enemies keep their strand state frozen; on resume the distance checks
                    // may reset it.
                    if (!show) continue;
                    var r0 = x.R;
                    Vector3 side = x.E.transform.right;
                    // The bend is applied on top of the current bone rotation about the enemy's
                    // right axis, so it adds to whatever pose the bone holds this frame.
                    if (x.Neck != null && r0.NeckBack != 0f) x.Neck.rotation = UnityEngine.Quaternion.AngleAxis(r0.NeckBack, side) * x.Neck.rotation;
                    if (x.Head != null)
                    {
                        if (r0.HeadBack != 0f || r0.HeadJitter != 0f || r0.HeadRoll != 0f)
                        {
                            float nt = UnityEngine.Time.time + x.Seed;
                            float noise = Mathf.PerlinNoise(nt * 3.1f, x.Seed);
                            // The noise term maps roughly to [-1,1]. When the slow Perlin channel
                            // exceeds 0.82, a fast sine burst of amplitude 1.6 is added, so
                            // HeadJitter 10 reaches about ±26 degrees.
                            float pulse = Mathf.PerlinNoise(nt * 0.7f, x.Seed + 5f) > 0.82f ? Mathf.Sin(nt * 47f) * 1.6f : 0f;
                            float jitter = r0.HeadJitter * ((noise - 0.5f) * 2f + pulse);
                            x.Head.rotation = UnityEngine.Quaternion.AngleAxis(r0.HeadBack + jitter, side) * x.Head.rotation;
                            // Roll uses 60% of the same jitter, about the enemy's forward axis.
                            if (r0.HeadRoll != 0f) x.Head.rotation = UnityEngine.Quaternion.AngleAxis(r0.HeadRoll + jitter * 0.6f, x.E.transform.forward) * x.Head.rotation;
                        }
                    }
                    // Floor height is the enemy's position plus the rule's StrandFloor offset.
                    float floorY = x.E.Position.y + r0.StrandFloor;
                    foreach (var s in x.Strands)
                    {
                        if (s.T == null) continue;
                        if (s.Seg != null) { Chain(s, x, floorY, dt); continue; }
                        Vector3 pivot = s.T.position;
                        // Pendulum length is 0.8 at scale 1, and the state resets when the tip is
                        // more than three lengths from the pivot.
                        float L = 0.8f * s.T.lossyScale.y;
                        if (L < 0.01f) continue;
                        if (!s.Init || (s.Tip - pivot).sqrMagnitude > 9f * L * L) { s.Prev = pivot + Vector3.down * L; s.Tip = s.Prev; s.Init = true; }
                        Vector3 v = (s.Tip - s.Prev) * r0.StrandDamping;
                        s.Prev = s.Tip;
                        // Verlet step: the damped previous displacement plus gravity.
                        Vector3 next = s.Tip + v + Vector3.down * (r0.StrandGravity * dt * dt);
                        Vector3 d = next - pivot;
                        float len = d.magnitude;
                        // Projecting back to distance L keeps the strand rigid.
                        if (len > 1e-4f) next = pivot + d * (L / len);
                        float rise = pivot.y - floorY;
                        if (next.y < floorY)
                        {
                            Vector3 off = new Vector3(next.x - pivot.x, 0f, next.z - pivot.z);
                            if (off.sqrMagnitude < 1e-6f) off = -x.E.transform.forward;
                            // If the pivot is less than L above the floor, the tip rests on the
                            // floor circle. For example, with rise 0.3 and L 0.8 it sits 0.3 down
                            // and about 0.74 out, along its horizontal offset or behind the enemy
                            // when it hangs straight; otherwise it is only lifted to floorY.
                            if (rise < L) next = pivot + Vector3.down * Mathf.Max(0f, rise) + off.normalized * Mathf.Sqrt(Mathf.Max(0f, L * L - rise * rise));
                            else next.y = floorY;
                        }
                        s.Tip = next;
                        Vector3 q = next - pivot;
                        // Points the strand's down axis at the tip, then applies its Twist.
                        if (q.sqrMagnitude > 1e-6f) s.T.rotation = UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.down, q.normalized) * s.Twist;
                    }
                }
                catch { s_list.RemoveAt(k); }   // 实例已销毁(死亡/换关卡)
            }
        }
    }
}
