/*
 * Reads and changes rendering settings for inspection: the local player's camera post-processing,
 * the current pre-lit volume, nearby level lights and the culling manager's light counts. Each
 * dump or set method returns text instead of throwing and turns errors into "ERROR" messages.
 * Post-processing parameters are read and written through raw memory at fixed offsets from each
 * parameter object's native pointer, using PF, PF2, PI, PB, PO and SetF. Pre-lit volume values go
 * through ordinary fields and properties.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using LevelGeneration;
using CullingSystem;
using Il2CppInterop.Runtime;

namespace WorldEventAnimControl;

// 그래픽 설정을 적어 두고 바꿔 보는 곳이다.
internal static class LightLab
{
    /// <summary>
    /// Returns null when there is no local player or camera, or when the lookup throws; callers
    /// turn null into a "no adapter" style message.
    /// </summary>
    private static PostProcessingAdapter Adapter()
    {
        try
        {
            PlayerAgent local = PlayerManager.GetLocalPlayerAgent();
            return (local != null && local.FPSCamera != null) ? local.FPSCamera.m_postProcessing : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads the 32-bit word at offset 0x14 of the parameter's native object and reinterprets its
    /// bits as a float; NaN marks a null parameter or a failed read and prints as NaN in the dump.
    /// </summary>
    private static float PF(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase p)
    {
        try
        {
            if (p == null) return float.NaN;
            return BitConverter.Int32BitsToSingle(System.Runtime.InteropServices.Marshal.ReadInt32(p.Pointer + 0x14));
        }
        catch { return float.NaN; }
    }

    /// <summary>
    /// Same as PF but four bytes further on, at 0x18; PostDump prints PF and PF2 of filtering as a
    /// pair.
    /// </summary>
    private static float PF2(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase p)
    {
        try
        {
            return p == null ? float.NaN : BitConverter.Int32BitsToSingle(System.Runtime.InteropServices.Marshal.ReadInt32(p.Pointer + 0x18));
        }
        catch { return float.NaN; }
    }

    /// <summary>
    /// Reads the same 0x14 word as PF, but as an integer, for eyeAdaptation, gradingMode and
    /// tonemapper; -1 means a null parameter or a failed read.
    /// </summary>
    private static int PI(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase p)
    {
        try { return p == null ? -1 : System.Runtime.InteropServices.Marshal.ReadInt32(p.Pointer + 0x14); } catch { return -1; }
    }

    /// <summary>
    /// True when the byte at 0x11 is nonzero; a null parameter or a failed read gives false.
    /// </summary>
    private static bool PB(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase p)
    {
        try { return p != null && System.Runtime.InteropServices.Marshal.ReadByte(p.Pointer + 0x11) != 0; } catch { return false; }
    }

    /// <summary>
    /// Checks byte 0x10, the same byte SetF sets to 1, so minEV, maxEV and key written through
    /// PostSet show a "*" after their value in PostDump.
    /// </summary>
    private static bool PO(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase p)
    {
        try { return p != null && System.Runtime.InteropServices.Marshal.ReadByte(p.Pointer + 0x10) != 0; } catch { return false; }
    }

    /// <summary>
    /// Writes 1 to byte 0x10, then the float's bits into the word PF reads; with no null check, a
    /// null parameter throws here and PostSet returns that as ERROR text.
    /// </summary>
    private static void SetF(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase p, float v)
    {
        System.Runtime.InteropServices.Marshal.WriteByte(p.Pointer + 0x10, 1);
        System.Runtime.InteropServices.Marshal.WriteInt32(p.Pointer + 0x14, BitConverter.SingleToInt32Bits(v));
    }

    /// <summary>
    /// Builds one line with the adapter flags, then the AutoExposure, Bloom and Vignette
    /// parameters, then the volume weight, each profile setting's type name with its on/off state,
    /// and ColorGrading if the profile has one.
    /// </summary>
    internal static string PostDump()
    {
        var sb = new StringBuilder();
        try
        {
            PostProcessingAdapter a = Adapter();
            if (a == null) return "no PostProcessingAdapter";
            sb.Append($"oldStack {a.m_useOldStack} enabled {a.m_enabled} outdoor {a.m_outdoorRendering}");
            AutoExposure ae = a.m_autoExposure;
            if (ae != null)
            {
                sb.Append($" | AutoExposure active {ae.active} enabled {PB(ae.enabled)} filtering ({PF(ae.filtering):0.##},{PF2(ae.filtering):0.##}) minEV {PF(ae.minLuminance):0.###}{(PO(ae.minLuminance) ? "*" : "")} maxEV {PF(ae.maxLuminance):0.###}{(PO(ae.maxLuminance) ? "*" : "")} key {PF(ae.keyValue):0.###}{(PO(ae.keyValue) ? "*" : "")} type {PI(ae.eyeAdaptation)} up {PF(ae.speedUp):0.##} down {PF(ae.speedDown):0.##}");
            }
            else sb.Append(" | AutoExposure none");
            Bloom bl = a.m_bloom;
            if (bl != null) sb.Append($" | Bloom active {bl.active} enabled {PB(bl.enabled)} intensity {PF(bl.intensity):0.###} threshold {PF(bl.threshold):0.###} softKnee {PF(bl.softKnee):0.###} diffusion {PF(bl.diffusion):0.###} clamp {PF(bl.clamp):0.#}");
            Vignette vg = a.m_vignette;
            if (vg != null) sb.Append($" | Vignette active {vg.active} enabled {PB(vg.enabled)} intensity {PF(vg.intensity):0.###} smooth {PF(vg.smoothness):0.###}");
            // Has its own try, so a failure in the volume part keeps the text already built and
            // appends the message after "volume:".
            try
            {
                PostProcessVolume vol = a.m_ppVolume;
                if (vol != null && vol.profile != null)
                {
                    sb.Append($" | volume weight {vol.weight:0.##} global {vol.isGlobal} settings:");
                    var list = vol.profile.settings;
                    for (int i = 0; i < list.Count; i++)
                    {
                        PostProcessEffectSettings s = list[i];
                        if (s != null) sb.Append($" {s.GetIl2CppType().Name}({(s.active ? "on" : "off")})");
                    }
                    ColorGrading g = vol.profile.GetSetting<ColorGrading>();
                    if (g != null) sb.Append($" | ColorGrading mode {PI(g.gradingMode)} tonemapper {PI(g.tonemapper)} postExposure {PF(g.postExposure):0.###} contrast {PF(g.contrast):0.#} saturation {PF(g.saturation):0.#} temp {PF(g.temperature):0.#} tint {PF(g.tint):0.#}");
                }
            }
            catch (Exception e) { sb.Append(" | volume: " + e.Message); }
        }
        catch (Exception e) { sb.Append(" ERROR " + e.Message); }
        return sb.ToString();
    }

    /// <summary>
    /// Names minEV through vignette each write one parameter in place through SetF. For dof and
    /// motionblur, every matching profile setting is switched on when v is above 0.5 and off
    /// otherwise: v 1 turns them on, and v 0 or 0.5 turns them off.
    /// </summary>
    internal static string PostSet(string name, float v)
    {
        try
        {
            PostProcessingAdapter a = Adapter();
            if (a == null) return "no adapter";
            AutoExposure ae = a.m_autoExposure;
            Bloom bl = a.m_bloom;
            Vignette vg = a.m_vignette;
            switch (name)
            {
                case "minEV": SetF(ae.minLuminance, v); break;
                case "maxEV": SetF(ae.maxLuminance, v); break;
                case "key": SetF(ae.keyValue, v); break;
                case "bloom": SetF(bl.intensity, v); break;
                case "bloomthreshold": SetF(bl.threshold, v); break;
                case "vignette": SetF(vg.intensity, v); break;
                case "dof":
                case "motionblur":
                {
                    PostProcessVolume vol = a.m_ppVolume;
                    if (vol == null || vol.profile == null) return "no volume";
                    var list = vol.profile.settings;
                    int n = 0;
                    for (int i = 0; i < list.Count; i++)
                    {
                        PostProcessEffectSettings s = list[i];
                        if (s == null) continue;
                        string t = s.GetIl2CppType().Name;
                        // Matches the runtime Il2Cpp type name, so every MotionBlur or
                        // DepthOfField entry in the list is changed and counted in n.
                        if ((name == "motionblur" && t == "MotionBlur") || (name == "dof" && t == "DepthOfField"))
                        {
                            s.active = v > 0.5f;
                            n++;
                        }
                    }
                    // Returns here rather than breaking, so the generic "name = v" reply is given
                    // only in the single-parameter cases.
                    return $"{name} active {v > 0.5f} ({n} setting(s))";
                }
                default: return "unknown " + name;
            }
            return $"{name} = {v}";
        }
        catch (Exception e) { return "ERROR " + e.Message; }
    }

    /// <summary>
    /// Formats the fog, indirect lighting, update flags and grid size of PreLitVolume.Current into
    /// a single line, or reports that there is none.
    /// </summary>
    internal static string PreLitDump()
    {
        try
        {
            PreLitVolume v = PreLitVolume.Current;
            if (v == null) return "no PreLitVolume";
            var c = v.m_fogColor;
            return $"mode {v.mode} fog density {v.m_fogDensity:0.#####} colour ({c.r:0.###},{c.g:0.###},{c.b:0.###}) ambience {v.m_fogAmbience:0.####} distance {v.m_fogDistance:0.#} lightAtten {v.fogLightAttenuation:0.###} nearPeak {v.nearPeak:0.###} nearRange {v.nearRange:0.###} fogTonemap {v.lightFogTonemap:0.###} densityBoost {v.DensityBoost:0.###} | indirect intensity {v.IndirectIntensity:0.###} radius {v.IndirectRadius:0.###} falloff {v.IndirectFalloff:0.###} fogIntensity {v.IndirectFogIntensity:0.###} fogOpacity {v.IndirectFogOpacity:0.###} reflection {v.ReflectionIntensity:0.###} advancedGI {v.AdvancedGI} downsample {v.IndirectDownsampling} blur {v.IndirectBlurSamples} | updates lit {v.UpdateLitVolume} indirect {v.UpdateIndirectVolume} fog {v.UpdateFogVolume} | size {v.Width}x{v.Height}x{v.Depth}";
        }
        catch (Exception e) { return "ERROR " + e.Message; }
    }

    /// <summary>
    /// Sets one field or property on the current pre-lit volume by name; for advancedgi, v above
    /// 0.5 means on, and unknown names change nothing.
    /// </summary>
    internal static string PreLitSet(string name, float v)
    {
        try
        {
            PreLitVolume vol = PreLitVolume.Current;
            if (vol == null) return "no PreLitVolume";
            switch (name)
            {
                case "indirect": vol.IndirectIntensity = v; break;
                case "indirectradius": vol.IndirectRadius = v; break;
                case "indirectfalloff": vol.IndirectFalloff = v; break;
                case "indirectfog": vol.IndirectFogIntensity = v; break;
                case "reflection": vol.ReflectionIntensity = v; break;
                case "advancedgi": vol.AdvancedGI = v > 0.5f; break;
                case "ambience": vol.m_fogAmbience = v; break;
                case "lightatten": vol.fogLightAttenuation = v; break;
                case "fogtonemap": vol.lightFogTonemap = v; break;
                default: return "unknown " + name;
            }
            return $"{name} = {v}";
        }
        catch (Exception e) { return "ERROR " + e.Message; }
    }

    /// <summary>
    /// Scans every LG_Light in the scene and keeps those within radius of at. It builds one line
    /// per light with its Unity lights and C_Light state. It stops after 40 lines and always ends
    /// with a count line.
    /// </summary>
    internal static List<string> LightDump(Vector3 at, float radius)
    {
        var r = new List<string>();
        int n = 0;
        try
        {
            LG_Light[] lights = UnityEngine.Object.FindObjectsOfType<LG_Light>();
            for (int i = 0; i < lights.Length; i++)
            {
                LG_Light L = lights[i];
                if (L == null) continue;
                Vector3 p = L.transform.position;
                float d = (p - at).magnitude;
                // Lights are taken in FindObjectsOfType order, not by distance, so with more than
                // 40 in range the 40 listed need not be the nearest.
                if (d > radius) continue;
                var sb = new StringBuilder();
                sb.Append($"LIGHT {L.GetIl2CppType().Name} '{L.name}' d={d:F1} ({p.x:F1},{p.y:F1},{p.z:F1}) cat {L.m_category} colour ({L.m_color.r:0.##},{L.m_color.g:0.##},{L.m_color.b:0.##}) intensity {L.m_intensity:0.###}");
                // A per-light error is appended to that light's own line, and the scan goes on
                // with the next light.
                try
                {
                    // A fresh list is made for each light and read back after it is passed to
                    // GetUnityLights.
                    var ul = new Il2CppSystem.Collections.Generic.List<Light>();
                    L.GetUnityLights(ul);
                    for (int j = 0; j < ul.Count; j++)
                    {
                        Light u = ul[j];
                        if (u == null) continue;
                        sb.Append($" | {u.type} i {u.intensity:0.###} range {u.range:0.#} angle {u.spotAngle:0.#} bounce {u.bounceIntensity:0.###} shadows {u.shadows} near {u.shadowNearPlane:0.##} cookie {(u.cookie != null ? u.cookie.name : "-")} enabled {u.enabled}");
                    }
                    C_Light cl = L.GetC_Light();
                    if (cl != null)
                    {
                        CL_ShadowGenerator sg = cl.m_shadowGenerator;
                        // The shadow field shows none, not allocated or the shadow id;
                        // staticCasters prints -1 when StaticCullables is null.
                        sb.Append($" | C_Light spot {cl.m_isSpot} static {cl.m_isStatic} on {(cl.m_clusterLight != null && cl.m_clusterLight.m_isOn)} shadow {(sg == null ? "none" : (sg.Allocated ? "id " + sg.ShadowID : "not allocated"))} staticCasters {cl.StaticCullables?.Count ?? -1}");
                    }
                    else sb.Append(" | no C_Light");
                }
                catch (Exception e) { sb.Append(" | " + e.Message); }
                r.Add(sb.ToString());
                n++;
                if (n >= 40) break;
            }
        }
        catch (Exception e) { r.Add("LIGHTDUMP ERROR " + e.Message); }
        // n counts written lines, so it reads 40 when the cap was hit, even if more lights were in
        // range.
        r.Add($"LIGHTDUMP {n} lights within {radius:0.#} m");
        return r;
    }

    /// <summary>
    /// Compares the visible point and spot light counts with the culling manager's wants-to-show
    /// lists and counts visible spots whose shadow generator is allocated. It then adds the shadow
    /// atlas constants, the cluster light limit and LampLights.DebugLine().
    /// </summary>
    internal static string Stat()
    {
        try
        {
            var pp = C_CullingManager.VisiblePointLights;
            var vs = C_CullingManager.VisibleSpotLights;
            int shadows = 0;
            for (int i = 0; i < vs.Count; i++)
            {
                C_Light L = vs[i];
                if (L != null && L.m_shadowGenerator != null && L.m_shadowGenerator.Allocated) shadows++;
            }
            return $"visible point {pp.Count} (wants {C_CullingManager.PointLights_WantsToShow.Count}) spot {vs.Count} (wants {C_CullingManager.SpotLights_WantsToShow.Count}), spots holding a shadow map {shadows} | atlas {CL_ShadowAtlas.cAtlasXCount}x{CL_ShadowAtlas.cAtlasYCount} = {CL_ShadowAtlas.cAtlasTotalCount}, resolution {CL_ShadowAtlas.cShadowResolution}, updates/frame {CL_ShadowAtlas.MaxShadowUpdatesPerFrame}, reserved for dynamic {CL_ShadowAtlas.IDS_RESERVED_FOR_DYNAMIC} | max lights {ClusteredRendering.MAX_LIGHT_COUNT} | {LampLights.DebugLine()}";
        }
        catch (Exception e) { return "ERROR " + e.Message; }
    }
}
