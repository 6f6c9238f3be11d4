/*
 * Builds a copy of the checkpoint bioscan's ring-and-zone graphics on a security sensor and wires
 * helper components around it. Apply takes the graphics component from the already-loaded
 * checkpoint prefab and instantiates it while inactive. It strips colliders and most behaviours,
 * parents the copy under the sensor's first child, then runs Setup, scales it to the sensor radius
 * and applies colour, animation and optional mesh and material changes. HideOriginalVisual,
 * DisabledLook and CullingVisibility are then added to the sensor root and given the clone's
 * renderers and settings. Static fields hold log flags and caches (the Standard shader and one
 * stripped mesh) shared by every sensor that calls Apply.
 */
using System;
using System.Collections.Generic;
using AIGraph;
using ChainedPuzzles;
using EOSExt.SecuritySensor.Definition;
using ExtraObjectiveSetup.Utils;
using GTFO.API;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Localization;
using TMPro;
using UnityEngine;
using Enumerable = System.Linq.Enumerable;

namespace CheckpointSensorVisual;

/// <summary>
/// Clones the checkpoint's bioscan graphics under a sensor preset's info transform.
/// </summary>
internal static class CheckpointVisual
{
    /// <summary>
    /// Looked up with AssetAPI.GetLoadedAsset, so this prefab must already be loaded when Apply
    /// runs; otherwise GetSourceGraphics logs an error and Apply does nothing.
    /// </summary>
    public const string CHECKPOINT_PREFAB =
        "Assets/AssetPrefabs/Complex/Generic/ChainedPuzzles/CP_Bioscan_Checkpoint.prefab";

    /// <summary>
    /// Distance the clone is placed below the sensor root, in world space, by Apply.
    /// </summary>
    private const float SENSOR_Y_OFFSET = 0.16216217f;

    /// <summary>
    /// Set once the prefab hierarchy has been dumped, so the dump appears at most once per run even
    /// with many sensors.
    /// </summary>
    private static bool s_dumped;
    /// <summary>
    /// Log-once flag for the close distance: after the first sensor the value is still computed but
    /// no longer logged.
    /// </summary>
    private static bool s_distLogged;

    /// <summary>
    /// Source of the plain circle mesh used by UsePlainZoneDisc, read from its Graphics/Zone child.
    /// </summary>
    public const string CIRCLE_SENSOR_PREFAB = "Assets/SecuritySensor/CircleSensor.prefab";
    /// <summary>
    /// Log-once flags for the disc swap, ring material and skin diagnostics, so these messages are
    /// not repeated for each sensor.
    /// </summary>
    private static bool s_discLogged;
    /// <summary>
    /// Cached Shader.Find result; if the shader was not found it stays null and is looked up again
    /// on the next call.
    /// </summary>
    private static Shader s_standard;
    private static bool s_ringLogged;
    private static bool s_skinLogged;

    // Mesh clone with the root-bone weighted triangles removed, cached per source mesh.
    // The source mesh is shared, so it is cloned rather than changed in place.
    private static Mesh s_strippedMesh;
    /// <summary>
    /// Source mesh that s_strippedMesh was built from; the cache is hit only when the renderer's
    /// sharedMesh is this same object, and a different mesh replaces the single cached entry.
    /// </summary>
    private static Mesh s_strippedSource;
    /// <summary>
    /// Limits the animator log to the first clone unless hierarchy dumping is on, in which case
    /// every clone logs.
    /// </summary>
    private static bool s_animLogged;

    /// <summary>Source graphics component from the loaded checkpoint prefab, or null.</summary>
    private static CP_Bioscan_Graphics GetSourceGraphics()
    {
        GameObject prefab = AssetAPI.GetLoadedAsset<GameObject>(CHECKPOINT_PREFAB);
        if (prefab == null)
        {
            EOSLogger.Error($"CheckpointSensorVisual: prefab not loaded: {CHECKPOINT_PREFAB}");
            return null;
        }

        // The dump runs only when the DumpHierarchy option is on, and only on the first lookup.
        if (EntryPoint.DumpHierarchy.Value && !s_dumped)
        {
            s_dumped = true;
            System.Text.StringBuilder sb = new("CheckpointSensorVisual: prefab hierarchy\n");
            Dump(prefab.transform, 0, sb);
            EOSLogger.Log(sb.ToString());
        }

        // The true argument includes inactive children, so the component is found even if its
        // object is disabled in the prefab.
        CP_Bioscan_Graphics result =
            prefab.GetComponentInChildren<CP_Bioscan_Graphics>(true);
        if (result == null)
        {
            EOSLogger.Error(
                "CheckpointSensorVisual: CP_Bioscan_Graphics not found in checkpoint prefab");
        }

        return result;
    }

    private static void Dump(Transform t, int depth, System.Text.StringBuilder sb)
    {
        // Each line is indented two spaces per depth and lists the local transform values and the
        // IL2CPP type name of every component; children recurse depth-first with depth + 1.
        sb.Append(' ', depth * 2)
            .Append(t.name)
            .Append($"  pos={t.localPosition} scale={t.localScale} active={t.gameObject.activeSelf} [");
        foreach (Component c in t.GetComponents<Component>())
        {
            sb.Append(c.GetIl2CppType().Name).Append(' ');
        }

        sb.Append("]");
        CP_Bioscan_Graphics g = t.GetComponent<CP_Bioscan_Graphics>();
        if (g != null)
        {
            sb.Append($" radius={g.m_radius} height={g.m_height}");
        }

        sb.Append('\n');
        for (int i = 0; i < t.childCount; i++)
        {
            Dump(t.GetChild(i), depth + 1, sb);
        }
    }

    /// <summary>
    /// Adds the visual clone and its helper components to a sensor preset.
    /// </summary>
    public static void Apply(GameObject sensorRoot, SensorSettings setting, int groupIndex)
    {
        // A missing prefab or component has already been logged, and returning here leaves the
        // sensor with no added components.
        CP_Bioscan_Graphics sourceGraphics = GetSourceGraphics();
        if (sourceGraphics == null)
        {
            return;
        }

        // The sensor root's first child serves as the info transform: the clone is parented under
        // it, and the zone renderer and sensor text are looked up beneath it.
        Transform info = sensorRoot.transform.GetChild(0);
        // Text stays visible only when the ShowSensorText option is on and the preset actually has
        // text.
        bool showText = EntryPoint.ShowSensorText.Value && HasSensorText(setting);
        bool showDisc = EntryPoint.ShowZoneDisc.Value;

        HideOriginalVisual original = sensorRoot.AddComponent<HideOriginalVisual>();
        original.Setup(showText, showDisc);
        if (showDisc && EntryPoint.PlainZoneDisc.Value)
        {
            // FindZoneRenderer may return null, in which case UsePlainZoneDisc returns without
            // change.
            UsePlainZoneDisc(HideOriginalVisual.FindZoneRenderer(info));
        }

        GameObject src = sourceGraphics.gameObject;
        bool wasActive = src.activeSelf;
        // Inactive instantiate does not run the source's Awake, so nothing settles before Setup.
        src.SetActive(false);
        GameObject clone = UnityEngine.Object.Instantiate(src);
        // The source's own active state is restored right after cloning, so the loaded prefab is
        // left as it was.
        src.SetActive(wasActive);
        clone.name = "CheckpointSensorVisual";

        // Vanilla player-close distance, the fallback cull distance.
        float closeDistance = GetVanillaCloseDistance(src);

        // Stripping runs while the clone is still inactive and uses DestroyImmediate, so the
        // removed colliders and behaviours never enable or run.
        StripLogic(clone);

        // With worldPositionStays false the clone keeps its local values; its world position and
        // rotation are then overwritten below.
        clone.transform.SetParent(info, false);
        original.SetKeep(clone.transform);

        // Position is set in world space, directly under the sensor root by SENSOR_Y_OFFSET, and
        // the world rotation is reset whatever the info transform's rotation is.
        clone.transform.position =
            sensorRoot.transform.position
            - Vector3.up * SENSOR_Y_OFFSET;
        clone.transform.rotation = Quaternion.identity;

        CP_Bioscan_Graphics graphics = clone.GetComponent<CP_Bioscan_Graphics>();
        // Setup runs only after activation, and m_radius is read after Setup for the scale below.
        clone.SetActive(true);
        graphics.Setup();

        // Scale the clone so its radius matches the sensor radius, compensating the info
        // transform's world scale.
        float graphicsR = graphics.m_radius > 0.01f ? graphics.m_radius : 1f;
        // Example: sensor Radius 6, m_radius 3 and info world scale 2 multiply the clone's local
        // scale by 6 / 3 / 2 = 1. An m_radius at or under 0.01 counts as 1, and the 0.0001 floor
        // avoids dividing by zero.
        float infoScale = Mathf.Max(0.0001f, info.lossyScale.x);
        clone.transform.localScale = clone.transform.localScale * (setting.Radius / graphicsR) / infoScale;

        // The scanner information text and every TextMeshPro label in the clone are switched off;
        // any sensor text that is kept comes from the sensor's own labels.
        if (graphics.m_txtScannerInformation != null)
        {
            graphics.m_txtScannerInformation.SetActive(false);
        }

        // Hide text labels in the clone.
        foreach (TextMeshPro t in clone.GetComponentsInChildren<TextMeshPro>(true))
        {
            t.gameObject.SetActive(false);
        }

        // Visibility is set first, then the animator is forced to a clip and sampled, and then the
        // zone mesh may be swapped for the stripped copy.
        graphics.SetVisible(true, false);
        ForceZoneAnimation(clone);
        CollapseCenterQuad(clone);

        // The alpha override also reaches DisabledLook through sensorColor, while the emissive
        // ring below is given the preset's colour with its own alpha.
        Color sensorColor = setting.Color.ToUnityColor();
        if (EntryPoint.UseSensorColor.Value)
        {
            // A negative ZoneAlpha keeps the preset's alpha; other values are clamped, so 1.5
            // becomes 1 and 0.3 stays 0.3.
            if (EntryPoint.ZoneAlpha.Value >= 0f)
            {
                sensorColor.a = Mathf.Clamp01(EntryPoint.ZoneAlpha.Value);
            }

            graphics.SetColor(sensorColor);
        }
        else
        {
            graphics.SetColorMode(eChainedPuzzleGraphicsColorMode.Default);
        }

        Material emissiveRing = null;
        if (EntryPoint.RingStyle.Value == RingStyle.Emissive)
        {
            // Returns null when the clone has no SkinnedMeshRenderer or the Standard shader is
            // missing, and the code below checks for that null.
            emissiveRing = ApplyEmissiveRing(clone, setting.Color.ToUnityColor());
        }

        DisabledLook controller = sensorRoot.AddComponent<DisabledLook>();
        // DisabledLook receives the ring renderer only when the emissive material was applied. It
        // receives the graphics component only when that material was not applied and sensor
        // colouring is on. It receives the zone renderer only when the disc is shown.
        controller.Setup(
            groupIndex,
            setting.Radius,
            emissiveRing != null ? clone.GetComponentInChildren<SkinnedMeshRenderer>(true) : null,
            emissiveRing == null && EntryPoint.UseSensorColor.Value ? graphics : null,
            sensorColor,
            showDisc ? HideOriginalVisual.FindZoneRenderer(info) : null);

        {
            // Gathers the renderers for CullingVisibility: all renderers in the clone, inactive
            // included, the zone disc when shown, and the sensor's own text labels when text is
            // kept.
            List<Renderer> renderers = new();
            {
                List<TextMeshPro> sourceTexts = new();

                foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
                {
                    renderers.Add(r);
                }

                Renderer zone = showDisc ? HideOriginalVisual.FindZoneRenderer(info) : null;
                if (zone != null)
                {
                    renderers.Add(zone);
                }

                foreach (TextMeshPro t in info.GetComponentsInChildren<TextMeshPro>(true))
                {
                    // When text is hidden the loop breaks at once, so no source text is handed
                    // over; labels inside the clone are skipped because they were already
                    // disabled.
                    if (!showText)
                    {
                        break;
                    }

                    if (!t.transform.IsChildOf(clone.transform))
                    {
                        renderers.Add(t.GetComponent<Renderer>());
                        sourceTexts.Add(t);
                    }
                }

                // A positive ShowDistance option sets the distance; zero or less falls back to the
                // checkpoint scanner's close distance read earlier, which itself defaults to 10.
                float cullDistance = EntryPoint.ShowDistance.Value > 0f
                    ? EntryPoint.ShowDistance.Value
                    : closeDistance;
                CullingVisibility cull = sensorRoot.AddComponent<CullingVisibility>();
                cull.Setup(clone.transform, renderers, sourceTexts, setting.Radius, cullDistance);

                if (EntryPoint.DumpHierarchy.Value)
                {
                    EOSLogger.Log(
                        $"CheckpointSensorVisual: applied {setting.SensorType} at {sensorRoot.transform.position} "
                        + $"r={setting.Radius} active={clone.activeInHierarchy} worldScale={clone.transform.lossyScale}");
                }
            }
        }
    }

    /// <summary>Zone description for a world point.</summary>
    internal static string DescribeZone(Vector3 pos)
    {
        // Exceptions from the course-node lookup become a message string, so callers get a zone
        // label, the failure text, or "unknown" when no node or zone is found.
        try
        {
            if (AIG_CourseNode.TryGetCourseNode(
                    eDimensionIndex.Reality, pos, 5f, out AIG_CourseNode node)
                && node != null && node.m_zone != null)
            {
                return
                    $"ZONE {node.m_zone.Alias} ({node.LayerType}, LocalIndex {(int)node.m_zone.LocalIndex})";
            }
        }
        catch (Exception e)
        {
            return "lookup failed: " + e.Message;
        }

        return "unknown";
    }

    // -- plain zone disc ------------------------------------------------------

    /// <summary>
    /// Swaps the zone renderer's mesh for the plain circle mesh of the circle sensor prefab
    /// and copies that zone's local scale.
    /// </summary>
    private static void UsePlainZoneDisc(Renderer zone)
    {
        if (zone == null)
        {
            return;
        }

        MeshFilter mf = zone.GetComponent<MeshFilter>();
        if (mf == null)
        {
            return;
        }

        // A missing prefab, Graphics/Zone child, MeshFilter or mesh gives null at that step and
        // ends in one warning.
        GameObject src = AssetAPI.GetLoadedAsset<GameObject>(CIRCLE_SENSOR_PREFAB);
        Transform discZone = src != null ? src.transform.Find("Graphics/Zone") : null;
        MeshFilter discMf = discZone != null ? discZone.GetComponent<MeshFilter>() : null;
        if (discMf == null || discMf.sharedMesh == null)
        {
            EOSLogger.Warning(
                $"CheckpointSensorVisual: plain disc source not found ({CIRCLE_SENSOR_PREFAB})");
            return;
        }

        // The mesh is already swapped, and returning here also skips reapplying the local scale.
        if (mf.sharedMesh == discMf.sharedMesh)
        {
            return;
        }

        mf.sharedMesh = discMf.sharedMesh;
        // The disc source's local scale replaces the zone's own, so the zone size follows the
        // circle sensor prefab rather than the old mesh.
        zone.transform.localScale = discZone.localScale;
        if (!s_discLogged)
        {
            s_discLogged = true;
            EOSLogger.Log($"CheckpointSensorVisual: zone disc -> plain circle mesh '{discMf.sharedMesh.name}'");
        }
    }

    // -- ring material --------------------------------------------------------

    /// <summary>
    /// Keeps the ring model but swaps its material for a Standard material with emission
    /// in the sensor colour.
    /// </summary>
    private static Material ApplyEmissiveRing(GameObject clone, Color sensorColor)
    {
        // The first SkinnedMeshRenderer in the clone, inactive included, is the one that gets the
        // new material.
        SkinnedMeshRenderer ringRenderer = clone.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (ringRenderer == null)
        {
            return null;
        }

        if (s_standard == null)
        {
            s_standard = Shader.Find("Standard");
        }

        if (s_standard == null)
        {
            EOSLogger.Warning("CheckpointSensorVisual: Standard shader not found, ring keeps hologram material");
            return null;
        }

        // A new material is made on each call, so each sensor keeps its own emission colour; it is
        // set as sharedMaterial on this clone's renderer only.
        Material mat = new(s_standard)
        {
            name = "CheckpointSensorVisual_EmissiveRing",
        };

        // Transparent (premultiplied) blend with low glossiness.
        mat.SetFloat("_Mode", 3f);
        // In Unity's blend-mode numbering these factors are One and OneMinusSrcAlpha, matching the
        // premultiply keyword set below, and depth writes are off.
        mat.SetFloat("_SrcBlend", 1f);
        mat.SetFloat("_DstBlend", 10f);
        mat.SetFloat("_ZWrite", 0f);
        mat.SetFloat("_Glossiness", 0.191f);
        mat.SetFloat("_Metallic", 0.081f);
        mat.DisableKeyword("_ALPHATEST_ON");
        mat.DisableKeyword("_ALPHABLEND_ON");
        mat.EnableKeyword("_ALPHAPREMULTIPLY_ON");

        mat.EnableKeyword("_EMISSION");
        // 3000 is Unity's Transparent render queue, so the ring draws after opaque geometry.
        mat.renderQueue = 3000;

        // The base colour is black and almost fully transparent, so the visible colour comes from
        // emission.
        mat.SetColor("_Color", new Color(0f, 0f, 0f, 0.039f));
        // Emission is the sensor RGB times the intensity option, which is clamped at 0. For
        // example, colour (1, 0.5, 0) at intensity 2 gives (2, 1, 0), and values above 1 are kept.
        float intensity = Mathf.Max(0f, EntryPoint.EmissionIntensity.Value);
        mat.SetColor("_EmissionColor", new Color(
            sensorColor.r * intensity,
            sensorColor.g * intensity,
            sensorColor.b * intensity,
            1f));
        ringRenderer.sharedMaterial = mat;
        if (!s_ringLogged)
        {
            s_ringLogged = true;
            EOSLogger.Log($"CheckpointSensorVisual: ring material -> Standard emissive (intensity {intensity})");
        }

        return mat;
    }

    // -- center-quad removal --------------------------------------------------

    /// <summary>
    /// Logs the zone skin once and, when enabled, replaces its mesh with a copy whose
    /// triangles weighted only to the root bone are removed.
    /// </summary>
    private static void CollapseCenterQuad(GameObject clone)
    {
        SkinnedMeshRenderer smr =
            clone.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (smr == null)
        {
            return;
        }

        Il2CppReferenceArray<Transform> bones = smr.bones;

        // A diagnostic pass that runs on the first call only. It logs the root bone and the bone
        // list, and for a readable mesh it also logs vertex counts and bounds per bone.
        if (!s_skinLogged)
        {
            s_skinLogged = true;
            System.Text.StringBuilder sb = new(
                "CheckpointSensorVisual: zone skin root='" + (smr.rootBone != null ? smr.rootBone.name : "null")
                + "' bones=[");
            if (bones != null)
            {
                foreach (Transform b in bones)
                {
                    sb.Append(b != null ? b.name : "null").Append(' ');
                }
            }

            sb.Append(']');
            Mesh m = smr.sharedMesh;
            if (m != null)
            {
                sb.Append($" verts={m.vertexCount} submeshes={m.subMeshCount} readable={m.isReadable}");
                if (m.isReadable && bones != null)
                {
                    Il2CppStructArray<BoneWeight> bw0 = m.boneWeights;
                    Il2CppStructArray<UnityEngine.Vector3> verts = m.vertices;
                    // There is one bucket per bone plus a last bucket, at index bones.Length, for
                    // vertices with no weight on their first bone or an out-of-range index. For
                    // example, 3 bones give 4 buckets, and the fourth prints as (none).
                    int[] count = new int[bones.Length + 1];
                    UnityEngine.Vector3[] min = new UnityEngine.Vector3[bones.Length + 1];
                    UnityEngine.Vector3[] max = new UnityEngine.Vector3[bones.Length + 1];
                    for (int i = 0; i < count.Length; i++)
                    {
                        // These sentinel bounds are replaced by the first vertex in each bucket,
                        // and empty buckets are not printed.
                        min[i] = Vector3.one * 1e9f;
                        max[i] = Vector3.one * -1e9f;
                    }

                    for (int i = 0; i < bw0.Length && i < verts.Length; i++)
                    {
                        int idx = bw0[i].weight0 > 0f ? bw0[i].boneIndex0 : bones.Length;
                        if (idx < 0 || idx > bones.Length)
                        {
                            idx = bones.Length;
                        }

                        count[idx]++;
                        min[idx] = Vector3.Min(min[idx], verts[i]);
                        max[idx] = Vector3.Max(max[idx], verts[i]);
                    }

                    for (int i = 0; i < count.Length; i++)
                    {
                        if (count[i] > 0)
                        {
                            sb.Append('\n').Append(
                                $"  {(i < bones.Length && bones[i] != null ? bones[i].name : "(none)")}: "
                                + $"{count[i]} verts, bounds {min[i]} ~ {max[i]}");
                        }
                    }
                }
            }

            EOSLogger.Log(sb.ToString());
        }

        // The mesh is replaced only when the CollapseCenterQuad option is on and the bone list
        // exists; the log above runs either way.
        if (!EntryPoint.CollapseCenterQuad.Value || bones == null)
        {
            return;
        }

        // A null result leaves the original shared mesh on the renderer.
        Mesh stripped = GetStrippedMesh(smr);
        if (stripped != null)
        {
            smr.sharedMesh = stripped;
        }
    }

    /// <summary>
    /// Root-bone-weighted triangles removed from a MESH CLONE (original untouched: it is
    /// shared with other renderers, see s_strippedMesh). Returns null when nothing could
    /// be removed (not readable / not found), leaving the skin as-is.
    /// </summary>
    private static Mesh GetStrippedMesh(SkinnedMeshRenderer smr)
    {
        Mesh src = smr.sharedMesh;
        if (src == null)
        {
            return null;
        }

        // Every clone that uses the same source mesh reuses one stripped copy.
        if (s_strippedMesh != null && s_strippedSource == src)
        {
            return s_strippedMesh;
        }

        if (!src.isReadable)
        {
            EOSLogger.Warning("CheckpointSensorVisual: zone mesh not readable, center quad not removed");
            return null;
        }

        Il2CppReferenceArray<Transform> bones = smr.bones;
        int rootIndex = -1;
        // boneIndex0 values refer to positions in this bones array, so the root bone's position is
        // found first; if rootBone is not listed, nothing is removed.
        for (int i = 0; i < bones.Length; i++)
        {
            if (bones[i] != null && bones[i] == smr.rootBone)
            {
                rootIndex = i;
                break;
            }
        }

        if (rootIndex < 0)
        {
            EOSLogger.Warning("CheckpointSensorVisual: root bone not in bone list, center quad not removed");
            return null;
        }

        // Bone weights are read from the source mesh; the instantiated copy keeps the same vertex
        // order, so the same indices apply to it.
        Il2CppStructArray<BoneWeight> bw = src.boneWeights;
        Mesh clone = UnityEngine.Object.Instantiate(src);
        clone.name = src.name + "_NoCenterQuad";
        int removed = 0;
        for (int s = 0; s < clone.subMeshCount; s++)
        {
            Il2CppStructArray<int> tris = clone.GetTriangles(s);
            List<int> kept = new(tris.Length);
            // Indices are read three at a time, and a trailing group of fewer than three is
            // dropped.
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i];
                int b = tris[i + 1];
                int c = tris[i + 2];
                // A triangle is removed only when all three vertices have the root bone as their
                // first bone index, whatever the weight. For example, with rootIndex 0, a triangle
                // whose vertices map to bones 0, 0 and 1 is kept.
                if (bw[a].boneIndex0 == rootIndex && bw[b].boneIndex0 == rootIndex
                    && bw[c].boneIndex0 == rootIndex)
                {
                    removed++;
                    continue;
                }

                kept.Add(a);
                kept.Add(b);
                kept.Add(c);
            }

            clone.SetTriangles(kept.ToArray(), s);
        }

        EOSLogger.Log(
            $"CheckpointSensorVisual: removed {removed} center-quad triangles (root bone '{smr.rootBone.name}')");
        // The cache is filled only on success, so a failed attempt is tried again for the next
        // sensor.
        s_strippedSource = src;
        s_strippedMesh = clone;
        return clone;
    }

    /// <summary>
    /// Plays an idle/loop clip from its start, or else an intro clip at its end, and
    /// samples the Animator once so the zone is not left blank.
    /// </summary>
    private static void ForceZoneAnimation(GameObject clone)
    {
        Animator animator = clone.GetComponentInChildren<Animator>(true);
        if (animator == null)
        {
            return;
        }

        RuntimeAnimatorController ctrl = animator.runtimeAnimatorController;
        Il2CppReferenceArray<AnimationClip> clips = ctrl != null ? ctrl.animationClips : null;
        List<string> names = new();
        if (clips != null)
        {
            foreach (AnimationClip c in clips)
            {
                if (c != null)
                {
                    names.Add(c.name);
                }
            }
        }

        // Find returns the first matching name in controller order, and a loop-style clip is
        // preferred over an intro clip. The pattern in$ matches any name ending in "in".
        string play = names.Find(n => System.Text.RegularExpressions.Regex.IsMatch(
            n, "idle|loop|active|visible|waiting", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        string intro = names.Find(n => System.Text.RegularExpressions.Regex.IsMatch(
            n, "reveal|appear|show|intro|open|spawn|in$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        string how;
        try
        {
            if (play != null)
            {
                // A loop clip starts at normalized time 0, while an intro clip jumps to time 1 so
                // its last pose is shown.
                animator.Play(play, 0, 0f);
                how = "Play '" + play + "' @0";
            }
            else if (intro != null)
            {
                animator.Play(intro, 0, 1f);
                how = "Play '" + intro + "' @end";
            }
            else
            {
                how = "no matching clip";
            }

            // Update with a zero delta applies the chosen state at once without advancing time,
            // and it runs even when no clip matched.
            animator.Update(0f);
        }
        catch (Exception e)
        {
            // A throw from Play or Update is recorded in the log text instead of stopping Apply.
            how = "play failed: " + e.Message;
        }

        if (!s_animLogged || EntryPoint.DumpHierarchy.Value)
        {
            s_animLogged = true;
            AnimatorStateInfo st = animator.GetCurrentAnimatorStateInfo(0);
            EOSLogger.Log(
                $"CheckpointSensorVisual: zone animator ctrl='{(ctrl != null ? ctrl.name : "null")}' clips=[{string.Join(", ", names)}] "
                + $"=> {how} | state hash={st.shortNameHash} t={st.normalizedTime:F2} speed={animator.speed} enabled={animator.enabled}");
        }
    }

    private static bool HasSensorText(SensorSettings setting)
    {
        try
        {
            LocalizedText text = setting.Text;
            // A null wrapper or a zero native pointer counts as no text, and so does any exception
            // while reading it.
            if (text == null || text.Pointer == IntPtr.Zero)
            {
                return false;
            }

            // Text counts as present when it has a non-zero Id or non-blank untranslated text.
            return text.Id != 0U || !string.IsNullOrWhiteSpace(text.UntranslatedText);
        }
        catch
        {
            return false;
        }
    }

    private static float GetVanillaCloseDistance(GameObject src)
    {
        float distance = 0f;
        CP_PlayerScanner scanner = src.GetComponentInChildren<CP_PlayerScanner>(true);
        if (scanner != null)
        {
            distance = scanner.m_playerIsCloseDistance;
        }

        // A missing scanner or a distance at or below 0.01 falls back to 10. A scanner value of 0
        // logs "0 (using 10)", and a missing scanner logs -1.
        if (distance <= 0.01f)
        {
            distance = 10f;
        }

        if (!s_distLogged)
        {
            s_distLogged = true;
            EOSLogger.Log(
                $"CheckpointSensorVisual: vanilla player-close distance = "
                + $"{(scanner != null ? scanner.m_playerIsCloseDistance : -1f)} (using {distance})");
        }

        return distance;
    }

    private static void StripLogic(GameObject go)
    {
        // DestroyImmediate removes components at once rather than at frame end, so they are gone
        // before Apply activates the clone.
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.DestroyImmediate(c);
        }

        foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null)
            {
                continue;
            }

            // The graphics component and text components stay, since Apply still calls into the
            // graphics and disables the labels afterwards.
            if (mb.TryCast<CP_Bioscan_Graphics>() != null || mb.TryCast<TMP_Text>() != null)
            {
                continue;
            }

            // This component is matched by its IL2CPP type name rather than by a type cast.
            if (mb.GetIl2CppType().Name == "RotateTowardsCurrentCamera")
            {
                // Kept so the clone still faces the camera.
                continue;
            }

            UnityEngine.Object.DestroyImmediate(mb);
        }
    }
}
