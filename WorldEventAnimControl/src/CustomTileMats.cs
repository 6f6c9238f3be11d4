/*
 * Re-skins the materials of a fixed list of custom tile prefabs after a level is built.
 * TileMatPass collects every material reachable from those prefabs, following nested spawner
 * prefabs and decals. Each material not on a Warren/ shader then takes the shader and properties
 * of a loaded game material, found by exact name, by name with a numeric suffix trimmed, or by the
 * same mesh slot in the level. Warren/ materials keep their shaders and are coloured from
 * BloodFall.json, and blood-water variants get extra setup from TintBlood, PoolWaterSetup or
 * RotWaterSetup. OnBuildDone repeats the pass on later calls until one pass matches every
 * material, then lays a blood overlay on floor meshes of two tiles. Each TickFall call scrolls the
 * waterfall textures and polls both JSON files once a second, using shared static lists that drop
 * destroyed materials as they are visited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using Player;
using GTFO.API;
using GTFO.API.Utilities;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Localization;
using LevelGeneration;
using SNetwork;
using UnityEngine;

namespace WorldEventAnimControl;

/// <summary>
/// All state is static and lives for the whole process, so materials registered in one level stay
/// listed in later ones. Entries whose Unity object was destroyed compare equal to null and are
/// pruned while the lists are walked.
/// </summary>
internal static class CustomTileMats
{
        // 커스텀 타일 재질마다 같은 게임 재질의 셰이더와 렌더 상태를 넣는다.
        private static bool s_done;

        /// <summary>
        /// Cycles per second of the waterfall UV offset. At 0.9, the offset wraps from 1 back to 0
        /// about every 1.11 seconds.
        /// </summary>
        public const float FallSpeed = 0.9f; // 피 폭포 텍스처 흐름 속도

        /// <summary>
        /// Asset paths looked up through AssetAPI. A path whose prefab is not loaded is logged and
        /// skipped, and none of its materials are collected.
        /// </summary>
        private static readonly string[] TILES =
        {
            "Assets/Warren/Tiles/geo_64x64_tech_data_center_HA_02_Warren.prefab",
            "Assets/Warren/Tiles/geo_64x64_mining_dig_site_HA_03_Warren.prefab",
            "Assets/Warren/Tiles/geo_64x64_service_floodways_I_HA_03_v2_Warren.prefab",
            "Assets/Warren/Tiles/geo_64x64_mining_refinery_X_HA_05_WarrenDonut.prefab",
            "Assets/Warren/Tiles/geo_64x64_mining_storage_tutorial_VS_02_Warren.prefab",
            "Assets/Warren/Tiles/geo_64x64_service_floodways_I_HA_04_Warren.prefab",
        };

        // 데칼 재질은 모델의 MeshRenderer가 아니라 자식의 Decal 컴포넌트가 들고 있다
        private static readonly List<Decals.Decal> s_decals = new();

        /// <summary>
        /// Replaces the pool surface textures with flat solid ones so the inherited water pattern
        /// vanishes, then registers the material for colouring by ApplyFallConfig. It runs after
        /// the game water properties were copied in, so it overrides those textures.
        /// </summary>
        private static void PoolWaterSetup(Material m)
        {
            // The two solid textures are created once and shared by every pool material.
            if (s_white == null) s_white = Solid(Color.white);
            // (0.5, 0.5, 1) is the neutral tangent-space normal, so the bump map adds no surface
            // relief.
            if (s_flatN == null) s_flatN = Solid(new Color(0.5f, 0.5f, 1f, 0.5f));
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", s_white);
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", s_flatN);
            // The Contains check keeps the list free of duplicates when a later pass sets up the
            // same material again.
            if (!s_poolWater.Contains(m)) s_poolWater.Add(m);
            // 다음 설정 적용 때 색을 다시 입힌다
            s_cfgTime = DateTime.MinValue;
            EntryPoint.L.LogInfo($"TILEMAT 피 웅덩이 물 재질 '{m.name}': 찌꺼기 텍스처 제거 (텍스처 {string.Join(",", m.GetTexturePropertyNames())})");
        }
        /// <summary>
        /// Resolves to a WorldEventAnimControl folder beside the loaded assembly. An empty
        /// directory name falls back to a relative path.
        /// </summary>
        private static string RotPath => Path.Combine(
            Path.GetDirectoryName(typeof(CustomTileMats).Assembly.Location) ?? "",
            "WorldEventAnimControl", "RotWater.json");
        /// <summary>
        /// Last seen write time of RotWater.json. Because it starts at MinValue, the first check
        /// that finds the file reapplies once, even though RotWaterSetup already read it.
        /// </summary>
        private static DateTime s_rotTime = DateTime.MinValue;

        // 게임이 켜진 중에 RotWater.json을 고치면 바로 다시 적용
        private static void RotReload()
        {
            try
            {
                // A missing file leaves the materials as they are, so deleting the file does not
                // revert them.
                if (!File.Exists(RotPath)) return;
                var t = File.GetLastWriteTimeUtc(RotPath);
                // A matching timestamp means no save since the last check, so nothing is reread.
                if (t == s_rotTime) return;
                s_rotTime = t;
                int n = 0;
                // Walks backward so that RemoveAt on a destroyed material does not skip the next
                // entry.
                for (int i = s_rotMats.Count - 1; i >= 0; i--)
                {
                    var m = s_rotMats[i];
                    if (m == null) { s_rotMats.RemoveAt(i); continue; }
                    // RotWaterSetup reads and parses the file again for each material, so every
                    // material gets the current values.
                    RotWaterSetup(m);
                    n++;
                }
                if (n > 0) EntryPoint.L.LogInfo($"TILEMAT RotWater.json 다시 적용: 썩은 핏물 재질 {n}개");
            }
            catch (Exception e) { EntryPoint.L.LogWarning($"TILEMAT RotWater.json 다시 적용 실패: {e.Message}"); }
        }

        // RotWater.json에서 RotConfig를 읽어 번들의 물 텍스처와 색상/굴절 값을 넣는다
        private static void RotWaterSetup(Material m)
        {
            // Registers the material first, so even one whose config fails to load is picked up by
            // later RotReload calls.
            if (!s_rotMats.Contains(m)) s_rotMats.Add(m);
            // RotConfig defaults apply when the file is absent, unreadable or deserializes to
            // null.
            var cfg = new RotConfig();
            try
            {
                var p = Path.Combine(
                    Path.GetDirectoryName(typeof(CustomTileMats).Assembly.Location) ?? "",
                    "WorldEventAnimControl", "RotWater.json");
                if (File.Exists(p))
                {
                    var json = File.ReadAllText(p);
                    // Comments and trailing commas are tolerated and keys match
                    // case-insensitively. Properties missing from the JSON keep their RotConfig
                    // defaults.
                    cfg = JsonSerializer.Deserialize<RotConfig>(json, new JsonSerializerOptions
                    {
                        ReadCommentHandling = JsonCommentHandling.Skip,
                        AllowTrailingCommas = true,
                        PropertyNameCaseInsensitive = true,
                    }) ?? cfg;
                }
            }
            catch (Exception e) { EntryPoint.L.LogWarning($"TILEMAT RotWater.json 읽기 실패: {e.Message}"); }

            Texture2D tex = null;
            // The texture must already be loaded through AssetAPI. Any lookup or cast failure
            // leaves tex null and keeps the inherited texture.
            try { tex = AssetAPI.GetLoadedAsset(cfg.Texture)?.TryCast<Texture2D>(); } catch { }
            if (tex != null && m.HasProperty("_MainTex"))
            {
                m.SetTexture("_MainTex", tex);
                // Tiling is uniform. With the default 0.25, one texture repeat spans four UV units
                // on each axis.
                m.SetTextureScale("_MainTex", new Vector2(cfg.Tiling, cfg.Tiling));
            }
            // A null array or one with fewer than three entries is skipped. Alpha defaults to 1
            // when only RGB is given, so {0.42, 0.03, 0.02} gets alpha 1.
            void Col(string prop, float[] a) { if (a != null && a.Length >= 3 && m.HasProperty(prop)) m.SetColor(prop, new Color(a[0], a[1], a[2], a.Length > 3 ? a[3] : 1f)); }
            Col("_LiquidColor", cfg.LiquidColor);
            Col("_Color", cfg.Color);
            Col("_TransmittanceColor", cfg.Transmittance);
            Col("_CubemapColor", cfg.CubemapColor);
            if (m.HasProperty("_CubemapIntensity")) m.SetFloat("_CubemapIntensity", cfg.CubemapIntensity);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", cfg.Smoothness);
            if (m.HasProperty("_Refraction")) m.SetFloat("_Refraction", cfg.Refraction);
            EntryPoint.L.LogInfo($"TILEMAT 썩은 핏물 재질 '{m.name}': 찌꺼기 텍스처 {(tex != null ? $"{tex.name} {tex.width}x{tex.height}" : $"없음 ({cfg.Texture} - 번들 확인)")}, 액체색 ({string.Join(",", cfg.LiquidColor)})");
        }

        // ===== 피 폭포 흐름 + BloodFall.json 실시간 색/밝기 =====
        // 수정한 JSON 파일은 1초마다 확인해 게임 안 재질에 바로 적용 (RotWater.json과 같은 방식)
        private static string FallConfigPath => Path.Combine(
            Path.GetDirectoryName(typeof(CustomTileMats).Assembly.Location) ?? "",
            "WorldEventAnimControl", "BloodFall.json");
        /// <summary>
        /// Pool surface materials, recoloured by the last loop of ApplyFallConfig.
        /// </summary>
        private static readonly List<Material> s_poolWater = new();
        /// <summary>
        /// Rot water materials that RotReload reapplies when RotWater.json changes.
        /// </summary>
        private static readonly List<Material> s_rotMats = new();
        /// <summary>
        /// Waterfall materials whose texture offsets TickFall scrolls.
        /// </summary>
        private static readonly List<Material> s_fall = new();
        /// <summary>
        /// Materials already on Warren/ shaders, coloured per shader name in ApplyFallConfig.
        /// TickFall polls BloodFall.json only while this list is non-empty.
        /// </summary>
        private static readonly List<Material> s_own = new();
        // 이미 게임 셰이더를 넣은 우리 재질 (다음 패스에서 번들 셰이더로 보지 않는다)
        private static readonly HashSet<IntPtr> s_given = new();
        /// <summary>
        /// Write time of the last applied BloodFall.json. Setting it to MinValue forces the next
        /// ApplyFallConfig to reapply.
        /// </summary>
        private static DateTime s_cfgTime = DateTime.MinValue;

        /// <summary>
        /// Deserialized from BloodFall.json. Any property missing from the file keeps the default
        /// shown here, and a colour array with fewer than three entries becomes black.
        /// </summary>
        private class FallConfig
        {
            public float[] Color { get; set; } = new[] { 0.03f, 0.0015f, 0.001f };
            public float[] Highlight { get; set; } = new[] { 0.1f, 0.006f, 0.005f };
            public float Emission { get; set; } = 0.0f;
            public float Alpha { get; set; } = 0.97f;
            /// <summary>
            /// Speed and Wobble go straight to _Speed and _Wobble of the waterfall shader. The UV
            /// scroll in TickFall uses FallSpeed instead.
            /// </summary>
            public float Speed { get; set; } = 1.4f;
            public float Wobble { get; set; } = 0.05f;
            // 피 웅덩이 수면 재질
            public float[] PoolColor { get; set; } = new[] { 0.05f, 0.002f, 0.002f };
            public float[] PoolHighlight { get; set; } = new[] { 0.55f, 0.050f, 0.04f };
            /// <summary>
            /// PoolEmission scales PoolColor into the pool surface _EmissionColor. With (0.05,
            /// 0.002, 0.002) and 0.12, the emission is (0.006, 0.00024, 0.00024).
            /// </summary>
            public float PoolEmission { get; set; } = 0.12f;
            /// <summary>
            /// PoolSpeed is written to _Speed of Warren/BloodPool materials, not to the pool
            /// surface.
            /// </summary>
            public float PoolSpeed { get; set; } = 0.25f;
            /// <summary>
            /// PoolLiquidAlpha sets the alpha of _LiquidColor and PoolSurfaceAlpha the alpha of
            /// _Color on pool surfaces. Both are clamped to 0..1.
            /// </summary>
            public float PoolLiquidAlpha { get; set; } = 0.35f;
            public float PoolSurfaceAlpha { get; set; } = 0.45f;
            // 수로 본체 (Warren/BloodPool 셰이더)
            public float[] PoolBodyColor { get; set; } = new[] { 0.5f, 0.020f, 0.015f };
            public float[] PoolBodyHighlight { get; set; } = new[] { 1.0f, 0.120f, 0.08f };
            public float PoolBodyEmission { get; set; } = 0.0f;
            // 데칼 재질 (피 자국 데칼)
            public float[] StainColor { get; set; } = new[] { 0.06f, 0.004f, 0.003f };
            public float StainAlpha { get; set; } = 0.9f;
            // 바닥 피 (Warren/BloodCake, Warren/BloodProp)
            public float[] FloorBloodThin { get; set; } = new[] { 0.62f, 0.22f, 0.17f }; // 얇은 피
            public float[] FloorBloodThick { get; set; } = new[] { 0.17f, 0.016f, 0.012f }; // 두꺼운 피
            /// <summary>
            /// Cover, Streaks and Opacity are clamped to 0..1 before use. Cover and Streaks reach
            /// only Warren/BloodCake, while Opacity also reaches Warren/BloodProp.
            /// </summary>
            public float FloorBloodCover { get; set; } = 0.5f;                   // 피 덮임
            public float FloorBloodStreaks { get; set; } = 0.7f;                // 결 선명함
            public float FloorBloodOpacity { get; set; } = 1.0f;                // 전체 불투명도 (1=진한 피, 0=원래 보이던 바닥)
            // 피 웅덩이 빛 (씬의 poolLight)
            public float PoolLightIntensity { get; set; } = 1.4f;
            public float PoolLightRange { get; set; } = 26f;
            public float[] PoolLightColor { get; set; } = new[] { 0.85f, 0.08f, 0.05f };
        }
        /// <summary>
        /// Substrings matched against geomorph object names in GateBlood. Any match selects the
        /// tile.
        /// </summary>
        private static readonly string[] GATEBLOOD_TILES =
    {
        "storage_tutorial_VS_02_Warren", "floodways_I_HA_04_Warren",
    };

        /// <summary>
        /// Found by the scene object name poolLight and cached. A destroyed cached light compares
        /// equal to null, so a later apply looks it up again.
        /// </summary>
        private static Light s_poolLight;
        private const bool ForceDoorOpaque = false;

        // 피 웅덩이 수면 재질용 단색 텍스처
        private static Texture2D s_white, s_flatN;

        /// <summary>
        /// Builds a 4x4 RGBA32 texture of one colour without mipmaps. Apply uploads the set pixels.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) t.SetPixel(i, j, c);
            t.Apply(); return t;
        }

        /// <summary>
        /// Unscaled-time deadlines for the once-per-second polls in TickFall. Both start at 0, so
        /// the first TickFall checks at once.
        /// </summary>
        private static float s_nextRotCheck, s_nextCfgCheck;
        /// <summary>
        /// One material is shared by every gate overlay. Each matching tile in GateBlood overwrites
        /// its properties from that tile's floor blood, so the last tile processed decides how all
        /// overlays look.
        /// </summary>
        private static Material s_gateMat;

        // 썩은 핏물 설정 (RotWater.json)
        private class RotConfig
        {
            /// <summary>
            /// LiquidColor carries four entries, so its alpha of 0.82 is used instead of 1.
            /// </summary>
            public float[] LiquidColor { get; set; } = new[] { 0.20f, 0.012f, 0.008f, 0.82f };
            public float[] Color { get; set; } = new[] { 1f, 0.86f, 0.82f };
            public float[] Transmittance { get; set; } = new[] { 0.42f, 0.03f, 0.02f };
            public float[] CubemapColor { get; set; } = new[] { 1.4f, 0.45f, 0.38f };
            public float CubemapIntensity { get; set; } = 1.4f;
            public float Smoothness { get; set; } = 0.88f;
            public float Refraction { get; set; } = 0.05f;
            public float Tiling { get; set; } = 0.25f;
            /// <summary>
            /// Looked up with AssetAPI. When it is not loaded, the log line names this path.
            /// </summary>
            public string Texture { get; set; } = "Assets/Warren/Props/BloodWater/RotWater_df.png";
        }

        // BloodFall.json을 읽어 자체 셰이더 재질, 피 웅덩이 수면, poolLight에 색/밝기를 넣는다 (파일이 바뀐 때만)
        private static void ApplyFallConfig()
        {
            // A missing or short array gives black. Any fourth entry is ignored, and alpha is
            // always 1.
            Color Col(float[] x) => x == null || x.Length < 3 ? Color.black : new Color(x[0], x[1], x[2], 1f);
            try
            {
                // With nothing to colour or no file, this returns before s_cfgTime is touched, so
                // the file is read once a material list fills.
                if ((s_own.Count == 0 && s_poolWater.Count == 0) || !File.Exists(FallConfigPath)) return;
                var t = File.GetLastWriteTimeUtc(FallConfigPath);
                // Edits are detected by write time alone. Saving the same content still reapplies,
                // and an unchanged timestamp skips the read.
                if (t == s_cfgTime) return;
                // The time is stored before parsing, so a file that fails to parse is not retried
                // until it is saved again.
                s_cfgTime = t;
                var cfg = JsonSerializer.Deserialize<FallConfig>(File.ReadAllText(FallConfigPath), new JsonSerializerOptions
                {
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                    PropertyNameCaseInsensitive = true,
                });
                // A JSON null literal yields null. The new time stays recorded.
                if (cfg == null) return;
                int n = 0;
                // Walks backward so RemoveAt does not skip entries. Each branch keys on the exact
                // shader name, and other shaders are left untouched.
                for (int i = s_own.Count - 1; i >= 0; i--)
                {
                    var m = s_own[i];
                    if (m == null) { s_own.RemoveAt(i); continue; }
                    if (m.shader == null) continue;
                    string sh = m.shader.name;
                    if (sh == "Warren/BloodFall")
                    {
                        m.SetColor("_Color", Col(cfg.Color));
                        m.SetColor("_Highlight", Col(cfg.Highlight));
                        m.SetFloat("_Emission", cfg.Emission);
                        m.SetFloat("_Alpha", cfg.Alpha);
                        m.SetFloat("_Speed", cfg.Speed);
                        m.SetFloat("_Wobble", cfg.Wobble);
                        n++;
                    }
                    else if (sh == "Warren/BloodCake")
                    {
                        m.SetColor("_Thin", Col(cfg.FloorBloodThin));
                        m.SetColor("_Thick", Col(cfg.FloorBloodThick));
                        m.SetFloat("_Cover", Mathf.Clamp01(cfg.FloorBloodCover));
                        // Materials whose name contains _NoStreak keep 15% of the streak strength.
                        // With the default 0.7 they get 0.105.
                        m.SetFloat("_Streaks", Mathf.Clamp01(cfg.FloorBloodStreaks) * (m.name.Contains("_NoStreak") ? 0.15f : 1f));
                        m.SetFloat("_Opacity", Mathf.Clamp01(cfg.FloorBloodOpacity));
                        // 링 바닥 피의 기준점 = 해당 타일 안의 고정 위치
                        try
                        {
                            // Each BloodCake material takes _Centre from the first geomorph whose
                            // name contains dig_site_HA_03_Warren. With no such geomorph loaded,
                            // _Centre keeps its previous value.
                            foreach (var geo in LevelObjects.Geomorphs())
                            {
                                if (geo == null || !geo.gameObject.name.Contains("dig_site_HA_03_Warren")) continue;
                                // TransformPoint turns the fixed tile-local point into world
                                // space, so it follows the tile's position, rotation and scale.
                                var c = geo.transform.TransformPoint(new Vector3(78.7f, -36f, 77.9f));
                                m.SetVector("_Centre", new Vector4(c.x, c.y, c.z, 0f));
                                EntryPoint.L.LogInfo($"BLOODFALL 링 바닥 피 기준점 {c.x:F1},{c.y:F1},{c.z:F1}");
                                break;
                            }
                        }
                        catch (Exception e) { EntryPoint.L.LogWarning($"BLOODFALL 링 바닥 피 기준점 실패: {e.Message}"); }
                        n++;
                    }
                    else if (sh == "Warren/BloodProp")
                    {
                        m.SetColor("_Thin", Col(cfg.FloorBloodThin));
                        m.SetColor("_Thick", Col(cfg.FloorBloodThick));
                        m.SetFloat("_Opacity", Mathf.Clamp01(cfg.FloorBloodOpacity));
                        n++;
                    }
                    else if (sh == "Warren/BloodDecal")
                    {
                        m.SetColor("_Color", Col(cfg.StainColor));
                        m.SetFloat("_Alpha", Mathf.Clamp01(cfg.StainAlpha));
                        n++;
                    }
                    else if (sh == "Warren/BloodPool")
                    {
                        m.SetColor("_Color", Col(cfg.PoolBodyColor));
                        m.SetColor("_Highlight", Col(cfg.PoolBodyHighlight));
                        m.SetFloat("_Emission", cfg.PoolBodyEmission);
                        m.SetFloat("_Speed", cfg.PoolSpeed);
                        n++;
                    }
                }

                try
                {
                    if (s_poolLight == null)
                    {
                        var go = GameObject.Find("poolLight");
                        if (go != null) s_poolLight = go.GetComponent<Light>();
                    }
                    if (s_poolLight != null)
                    {
                        s_poolLight.intensity = Mathf.Max(0f, cfg.PoolLightIntensity);
                        s_poolLight.range = Mathf.Max(0.1f, cfg.PoolLightRange);
                        s_poolLight.color = Col(cfg.PoolLightColor);
                        // Zero or negative intensity in the file switches the light off instead of
                        // leaving it enabled.
                        s_poolLight.enabled = cfg.PoolLightIntensity > 0f;
                        n++;
                    }
                }
                catch (Exception e) { EntryPoint.L.LogWarning($"BLOODFALL poolLight 설정 실패: {e.Message}"); }

                // 피 웅덩이 수면: 반투명 블렌드 + 색
                for (int i = s_poolWater.Count - 1; i >= 0; i--)
                {
                    var m = s_poolWater[i];
                    if (m == null) { s_poolWater.RemoveAt(i); continue; }
                    var col = Col(cfg.PoolColor);
                    var hi = Col(cfg.PoolHighlight);
                    float surf = Mathf.Clamp01(cfg.PoolSurfaceAlpha);
                    // These writes, with render queue 3000, make the pool surface blend over what
                    // lies behind it without writing depth. Properties the shader lacks are
                    // skipped.
                    if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 5f);
                    if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", 10f);
                    if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
                    if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 3f);
                    m.renderQueue = 3000;
                    if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(col.r, col.g, col.b, surf));
                    if (m.HasProperty("_LiquidColor")) m.SetColor("_LiquidColor", new Color(col.r, col.g, col.b, Mathf.Clamp01(cfg.PoolLiquidAlpha)));
                    if (m.HasProperty("_TransmittanceColor")) m.SetColor("_TransmittanceColor", hi);
                    // The cubemap reflection uses the highlight times 20, so the default (0.55,
                    // 0.05, 0.04) becomes (11, 1, 0.8).
                    if (m.HasProperty("_CubemapColor")) m.SetColor("_CubemapColor", new Color(hi.r * 20f, hi.g * 20f, hi.b * 20f, 1f));
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(col.r * cfg.PoolEmission, col.g * cfg.PoolEmission, col.b * cfg.PoolEmission, 1f));
                    n++;
                }

                // n counts the Warren materials, the light and the pool surfaces that were set.
                EntryPoint.L.LogInfo($"BLOODFALL BloodFall.json 적용 ({n}개 재질): Color {string.Join(",", cfg.Color)} Highlight {string.Join(",", cfg.Highlight)} Emission {cfg.Emission} Alpha {cfg.Alpha} Speed {cfg.Speed}");
            }
            catch (Exception e) { EntryPoint.L.LogError($"BLOODFALL BloodFall.json 읽기 실패: {e.Message}"); }
        }

        /// <summary>
        /// Polls both JSON files at most once per second of unscaled time, then moves every
        /// registered waterfall material by one shared offset.
        /// </summary>
        public static void TickFall()
        {
            // BloodFall.json 실시간 갱신 (1초마다 수정 확인 - RotWater.json과 동일 방식)
            if (s_own.Count > 0 && Time.unscaledTime >= s_nextCfgCheck)
            { s_nextCfgCheck = Time.unscaledTime + 1f; ApplyFallConfig(); }
            // Unscaled time keeps the polls running while the game is paused or slowed.
            if (s_rotMats.Count > 0 && Time.unscaledTime >= s_nextRotCheck)
            { s_nextRotCheck = Time.unscaledTime + 1f; RotReload(); }

            // 피 폭포 텍스처를 계속 흘린다
            if (s_fall.Count == 0) return;
            // Scaled time is used, so the flow pauses with the game. At Time.time 10, 10 * 0.9 = 9
            // and 9 % 1 = 0. At 10.5 the offset is 0.45.
            float t = Time.time * FallSpeed % 1f;
            for (int i = s_fall.Count - 1; i >= 0; i--)
            {
                var m = s_fall[i];
                if (m == null) { s_fall.RemoveAt(i); continue; }
                // The same vertical offset goes on every texture property. A material that throws
                // is dropped from the list so it is not retried on every call.
                try { foreach (var prop in m.GetTexturePropertyNames()) m.SetTextureOffset(prop, new Vector2(0f, t)); }
                catch (Exception e) { EntryPoint.L.LogError($"TILEMAT 피 폭포 흐름 실패: {e.Message}"); s_fall.RemoveAt(i); }
            }
        }

        /// <summary>
        /// GateBlood is not guarded by s_done and runs on each call, after any material pass.
        /// </summary>
        public static void OnBuildDone()
        {
            if (!s_done) TileMatPass();
            GateBlood();
        }

        /// <summary>
        /// For each matching tile, picks its Warren/BloodCake material and refreshes the shared
        /// gate material from it. It then adds an overlay child drawing that material on each floor
        /// or ground mesh under objects named infront or behind.
        /// </summary>
        private static void GateBlood()
        {
            try
            {
                int added = 0, tiles = 0;
                foreach (var geo in LevelObjects.Geomorphs())
                {
                    if (geo == null) continue;
                    string gn = geo.gameObject.name;
                    bool tile = false;
                    foreach (var tname in GATEBLOOD_TILES) if (gn.Contains(tname)) tile = true;
                    if (!tile) continue;
                    tiles++;
                    // 바닥 피 재질을 찾는다 (Ground/Floor 아래 것을 우선)
                    Material src = null;
                    // The first BloodCake material found is kept as a fallback. One whose parent
                    // name contains Ground or Floor replaces it and ends the search.
                    foreach (var mr0 in geo.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        var m0 = mr0.sharedMaterial;
                        if (m0 == null || m0.shader == null || m0.shader.name != "Warren/BloodCake") continue;
                        var p = mr0.transform.parent;
                        string pn = p != null ? p.name : "";
                        if (src == null) src = m0;
                        if (pn.IndexOf("Ground", StringComparison.OrdinalIgnoreCase) >= 0
                            || pn.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) >= 0) { src = m0; break; }
                    }
                    if (src == null) { EntryPoint.L.LogWarning($"GATEBLOOD '{gn}' 피 층 재질 없음"); continue; }

                    // Created once as a copy of the first source. Later tiles overwrite its
                    // properties in place, which also changes overlays that already exist.
                    if (s_gateMat == null) s_gateMat = new Material(src);
                    else s_gateMat.CopyPropertiesFromMaterial(src);
                    // Named after the latest source tile. The _CoverBias set below is the source
                    // value plus 0.12, clamped to -0.5..0.5, so 0.45 gives 0.5 and -0.1 gives
                    // 0.02.
                    s_gateMat.name = src.name + "_gate";
                    // 피 덮임을 조금 더 넓힌다
                    if (s_gateMat.HasProperty("_CoverBias"))
                        s_gateMat.SetFloat("_CoverBias", Mathf.Clamp(src.GetFloat("_CoverBias") + 0.12f, -0.5f, 0.5f));

                    // infront/behind 아래의 바닥 메시에 피 층을 덧씌운다
                    foreach (var tr in geo.GetComponentsInChildren<Transform>(true))
                    {
                        // Matches exact names only. Every renderer below such an object, at any
                        // depth, is a candidate.
                        if (tr.name != "infront" && tr.name != "behind") continue;
                        foreach (var mr in tr.GetComponentsInChildren<MeshRenderer>(true))
                        {
                            if (mr == null || !mr.enabled) continue;
                            // Skips renderers named g_blood..., including earlier overlays, so
                            // they are not covered again.
                            if (mr.gameObject.name.StartsWith("g_blood")) continue;
                            // Climbs to the ancestor directly under the infront or behind object
                            // and tests that ancestor's name. For infront/floor_a/mesh_01, floor_a
                            // is tested.
                            var t = mr.transform;
                            while (t.parent != null && t.parent.Pointer != tr.Pointer) t = t.parent;
                            string comp = t.name;
                            if (comp.IndexOf("floor", StringComparison.OrdinalIgnoreCase) < 0
                                && comp.IndexOf("Ground", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            var mf = mr.GetComponent<MeshFilter>();
                            if (mf == null || mf.sharedMesh == null) continue;
                            // An existing g_blood_gate child means an earlier call already covered
                            // this mesh, so repeated builds add no duplicates.
                            if (mr.transform.Find("g_blood_gate") != null) continue;
                            var go = new GameObject("g_blood_gate");
                            go.layer = mr.gameObject.layer;
                            // Parenting with worldPositionStays false gives the overlay the
                            // parent's exact transform, so it lines up with the copied mesh.
                            go.transform.SetParent(mr.transform, false);
                            go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                            var kid = go.AddComponent<MeshRenderer>();
                            // Every submesh gets the gate material. A mesh reporting 0 submeshes
                            // still gets one slot.
                            int sub = Math.Max(1, mf.sharedMesh.subMeshCount);
                            var mats = new Material[sub];
                            for (int i = 0; i < sub; i++) mats[i] = s_gateMat;
                            kid.sharedMaterials = mats;
                            // With shadows off, the overlay neither casts nor receives shadows on
                            // top of the floor it copies.
                            kid.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            kid.receiveShadows = false;
                            added++;
                            EntryPoint.L.LogInfo($"GATEBLOOD '{comp}' ({mr.gameObject.name}, 메시 {mf.sharedMesh.name} {mf.sharedMesh.vertexCount} 정점) 에 피 층");
                        }
                    }
                }
                if (tiles > 0) EntryPoint.L.LogInfo($"GATEBLOOD 문 바닥 {added}개에 피 층 (타일 {tiles}개, 재질 '{(s_gateMat != null ? s_gateMat.name : "-")}')");
            }
            catch (Exception e) { EntryPoint.L.LogWarning($"GATEBLOOD 실패: {e.Message}"); }
        }

        /// <summary>
        /// Collects the materials of the loaded TILES prefabs and indexes loaded game materials by
        /// name. Each non-Warren material then copies shader, properties, keywords and queue from
        /// its first match. Afterwards, decals with no same-named game material are disabled and
        /// BloodFall.json is applied.
        /// </summary>
        private static void TileMatPass()
            {
            try
            {
                var ours = new Dictionary<IntPtr, Material>();     // 우리 재질 전부
                var slots = new Dictionary<IntPtr, Slot>();         // 재질 -> (메시, 슬롯)
                // Records prefabs already walked, so a prefab reached through several spawners is
                // collected once.
                var seen = new HashSet<IntPtr>();
                int proto = 0;
                foreach (var tile in TILES)
                {
                    var p = AssetAPI.GetLoadedAsset(tile)?.TryCast<GameObject>();
                    if (p == null) { EntryPoint.L.LogWarning($"TILEMAT 타일 프리팹 없음 {tile}"); continue; }
                    proto++;
                    // Collect fills ours with every material, and slots with the first mesh name
                    // and slot index each material was seen on.
                    Collect(p, ours, slots, seen, 0);
                }
                // No materials means no tile prefab was loaded. s_done stays false, so a later
                // build retries.
                if (ours.Count == 0) { EntryPoint.L.LogWarning($"TILEMAT 재질 0개 (타일 {proto})"); return; }

                // Shaders of our not-yet-converted materials count as bundle shaders. Other loaded
                // materials using them are kept out of byName, so bundle materials are not taken
                // as game sources.
                var wShaders = new HashSet<IntPtr>();
                foreach (var m in ours.Values)
                    if (m.shader != null && !m.shader.name.StartsWith("Warren/") && !s_given.Contains(m.Pointer)) wShaders.Add(m.shader.Pointer);
                var byName = new Dictionary<string, Material>();
                int ws = 0;
                // Scans all loaded Material objects, including ones in no scene. The first
                // material seen with each name wins.
                foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Material>()))
                {
                    var m = o?.TryCast<Material>();
                    if (m == null || ours.ContainsKey(m.Pointer)) continue;
                    if (m.shader != null && wShaders.Contains(m.shader.Pointer)) { ws++; continue; }
                    if (!byName.ContainsKey(m.name)) byName[m.name] = m;
                }
                if (ws > 0) EntryPoint.L.LogInfo($"TILEMAT 우리 번들 셰이더를 쓰는 다른 재질 {ws}개는 게임 재질 후보에서 제외");

                // Built lazily, only when some material needs the mesh fallback, because building
                // it scans every MeshRenderer.
                Dictionary<string, Material[]> sceneByMesh = null;

                int byN = 0, meshN = 0, missN = 0, owned = 0;
                foreach (var kv in ours)
                {
                    var mat = kv.Value;
                    // 자체 셰이더 재질은 그대로 두고 BloodFall.json으로 색을 맞춘다
                    if (mat.shader != null && mat.shader.name.StartsWith("Warren/"))
                    {
                        owned++;
                        if (!s_own.Contains(mat)) s_own.Add(mat); // 게임이 켜진 중에 JSON을 고치면 바로 적용
                        continue;
                    }
                    Material src = null;
                    bool forceWater = false;
                    // Lookup order: exact name first. Warren_Blood_Water materials then fall back
                    // to the game water material service_water_plane_2x2, then comes the name
                    // without a trailing _digits, then the level mesh slot.
                    if (byName.TryGetValue(mat.name, out src)) { byN++; if (mat.name.StartsWith("securityDoor") || mat.name.StartsWith("checkpoint_door")) EntryPoint.L.LogInfo($"TILEMAT '{mat.name}' <- 게임 재질 (셰이더 '{src.shader?.name}')"); }
                    else if (mat.name.StartsWith("Warren_Blood_Water") && byName.TryGetValue("service_water_plane_2x2", out src)) { byN++; forceWater = true; } // 핏물 재질은 게임 물 재질을 바탕으로 한다
                    else
                    {
                        // For example, floor_tile_3 retries as floor_tile. Names starting with No
                        // Name are not matched this way.
                        var core = TrimSuffix(mat.name);   // 이름 끝의 '_숫자'를 떼고 다시 찾는다
                        if (core != null && core != mat.name && !core.StartsWith("No Name") && byName.TryGetValue(core, out src))
                        { byN++; EntryPoint.L.LogInfo($"TILEMAT '{mat.name}' <- 게임 재질 '{core}'"); }
                        else
                        {
                        src = null;
                        // 레벨에서 같은 메시를 쓰는 렌더러의 같은 슬롯 재질을 쓴다
                        if (slots.TryGetValue(kv.Key, out var slot) && !string.IsNullOrEmpty(slot.Mesh))
                        {
                            sceneByMesh ??= BuildSceneMeshIndex(ours);
                            // Uses the material in the same slot index of the first level renderer
                            // with that mesh name. An index past that renderer's slots, or a null
                            // slot, leaves the material unmatched.
                            if (sceneByMesh.TryGetValue(slot.Mesh, out var mats) && slot.Index < mats.Length
                                && mats[slot.Index] != null)
                            {
                                src = mats[slot.Index];
                                meshN++;
                                EntryPoint.L.LogInfo($"TILEMAT '{mat.name}' <- 레벨의 같은 메시 '{slot.Mesh}' 슬롯 {slot.Index}: '{src.name}' (셰이더 '{src.shader?.name}')");
                            }
                        }
                        }
                    }
                    if (src != null)
                    {
                        mat.shader = src.shader;
                        // Recording the pointer keeps this material's new game shader from being
                        // treated as a bundle shader in a later pass.
                        s_given.Add(kv.Key);
                        mat.CopyPropertiesFromMaterial(src);            // 텍스처, tiling/offset, 블렌드 속성까지 전부 옮김
                        // Keywords and render queue are copied too, so the game shader uses the
                        // same variant and draw order as the source.
                        mat.shaderKeywords = src.shaderKeywords;
                        mat.renderQueue = src.renderQueue;
                        if (forceWater)
                        {
                            // TintBlood overrides the copied water colours. Pool and rot setup
                            // below adjust them further.
                            TintBlood(mat);
                            EntryPoint.L.LogInfo($"TILEMAT '{mat.name}' <- 게임 재질 'service_water_plane_2x2' + 핏빛");
                        }
                        if (mat.name.StartsWith("securityDoor_") || mat.name.StartsWith("checkpoint_door"))
                            EntryPoint.L.LogInfo($"TILEMAT 문 재질 '{mat.name}' (셰이더 '{mat.shader?.name}') cutoff {(mat.HasProperty("_Cutoff") ? mat.GetFloat("_Cutoff").ToString("F2") : "-")} color.a {(mat.HasProperty("_Color") ? mat.GetColor("_Color").a.ToString("F2") : "-")} mode {(mat.HasProperty("_Mode") ? mat.GetFloat("_Mode").ToString("F0") : "-")} queue {mat.renderQueue} kw [{string.Join(",", mat.shaderKeywords)}]{(ForceDoorOpaque ? " (강제 불투명)" : "")}");
                        // 피 웅덩이 수면: 물결 텍스처를 단색으로 바꾼다
                        if (forceWater && mat.name.StartsWith("Warren_Blood_Water_Pool")) PoolWaterSetup(mat);
                        // 썩은 핏물: RotWater.json의 텍스처와 색
                        if (forceWater && mat.name.StartsWith("Warren_Blood_Water_Rot")) RotWaterSetup(mat);
                        // 피 폭포: 아래로 계속 흐름(UV scroll)
                        if (mat.name.StartsWith("Warren_Blood_Water_Fall") && !s_fall.Contains(mat))
                        { s_fall.Add(mat); EntryPoint.L.LogInfo($"TILEMAT 피 폭포 재질 '{mat.name}' 흐름 시작 (텍스처 {string.Join(",", mat.GetTexturePropertyNames())})"); }
                        }
                    else
                        { missN++; EntryPoint.L.LogWarning($"TILEMAT '{mat.name}' 게임 재질 없음 (셰이더 '{mat.shader?.name}' 그대로)"); }
                    }

                // 게임에 같은 이름의 재질이 없는 데칼은 끈다
                int decalOff = 0;
                // s_decals keeps growing across passes, so decals from earlier passes are checked
                // again. A decal is turned off when no loaded game material shares its material's
                // name.
                foreach (var dec in s_decals)
                {
                    var dm = dec != null ? dec.m_decalMaterial : null;
                    if (dm == null) continue;
                    if (byName.ContainsKey(dm.name)) continue;
                    dec.enabled = false; decalOff++;
                    EntryPoint.L.LogWarning($"TILEMAT 데칼 '{dec.gameObject.name}' 재질 '{dm.name}' 게임에 없음 -> 데칼 끔");
                }
                // A second sweep over decals placed in the level, covering instances that use one
                // of our materials.
                foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Decals.Decal>()))
                {
                    var dec = o?.TryCast<Decals.Decal>();
                    if (dec == null || !dec.gameObject.scene.IsValid()) continue; // 레벨에 배치된 데칼만
                    // Only decals with one of our collected materials and no same-named game
                    // material are disabled. Other level decals are left alone.
                    if (dec.m_decalMaterial != null && ours.ContainsKey(dec.m_decalMaterial.Pointer) && !byName.ContainsKey(dec.m_decalMaterial.name))
                    { dec.enabled = false; decalOff++; }
                }

                EntryPoint.L.LogInfo($"TILEMAT 커스텀 타일 {proto}개, 재질 {ours.Count}개: 이름 {byN}, 같은 메시 {meshN}, 없음 {missN}, 자체 셰이더 {owned}, 데칼 {s_decals.Count}개 (끈 것 {decalOff})");
                // Resetting the time forces a reread even if BloodFall.json was applied before, so
                // materials registered in this pass get their colours.
                s_cfgTime = DateTime.MinValue; ApplyFallConfig(); // 색 설정 파일을 바로 적용
                // Any material left without a source keeps s_done false, and the next OnBuildDone
                // repeats the whole pass, including materials already converted.
                s_done = missN == 0;
                if (!s_done) EntryPoint.L.LogWarning($"TILEMAT 게임 재질을 못 찾은 {missN}개는 다음 레벨에서 다시 시도 (이 레벨이 그 단지를 안 불러옴)");
            }
            catch (Exception e) { EntryPoint.L.LogError($"TILEMAT 실패: {e}"); }
        }

        // 레벨 전체의 메시 이름 -> 재질 슬롯 색인
        // 우리 재질을 들고 있는 MeshRenderer는 빼고, 같은 메시는 처음 찾은 것만 남김
        private static Dictionary<string, Material[]> BuildSceneMeshIndex(Dictionary<IntPtr, Material> ours)
        {
            // Keyed by mesh name, so different meshes that share a name share the entry found
            // first.
            var owner = new Dictionary<string, Material[]>();
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<MeshRenderer>()))
            {
                var r = o?.TryCast<MeshRenderer>();
                // scene.IsValid keeps only renderers in a loaded scene, excluding assets and
                // prefabs.
                if (r == null || !r.gameObject.scene.IsValid()) continue;
                var shared = r.sharedMaterials;
                bool ourMat = false;
                foreach (var m in shared) if (m != null && ours.ContainsKey(m.Pointer)) { ourMat = true; break; }
                // Renderers holding any of our materials are skipped, so a material is never
                // matched to itself or to another custom tile slot.
                if (ourMat) continue;
                var mn = MeshName(r);
                if (string.IsNullOrEmpty(mn)) continue;
                if (!owner.ContainsKey(mn)) owner[mn] = (Material[])shared;
            }
            return owner;
        }

        /// <summary>
        /// Applies a fixed blood tint to a material built on the game water material. Properties
        /// the copied shader lacks are skipped, and pool and rot materials are later partly
        /// overridden by their own setups.
        /// </summary>
        private static void TintBlood(Material m)
            {
            void C(string p, Color c) { if (m.HasProperty(p)) m.SetColor(p, c); }
            void F(string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }
            C("_LiquidColor",       new Color(0.30f, 0.005f, 0.005f, 0.92f)); // 겉 장막
            C("_Color",             new Color(0.50f, 0.030f, 0.020f, 1f));     // 수면 속 피
            C("_TransmittanceColor", new Color(0.55f, 0.020f, 0.020f, 1f));    // 깊이 흡수색
            C("_CubemapColor",      new Color(1f, 0.25f, 0.2f, 1f));           // 반사
            F("_Smoothness",        0.95f);                                    // 거울 같은 수면

        }
        /// <summary>
        /// Strips a trailing underscore plus digits, so mat_12 gives mat. mat_a, _12, mat_ and
        /// names without an underscore come back unchanged.
        /// </summary>
        private static string TrimSuffix(string n)
        {
            int u = n.LastIndexOf('_');
            if (u <= 0 || u == n.Length - 1) return n;
            for (int i = u + 1; i < n.Length; i++) if (!char.IsDigit(n[i])) return n;
            return n.Substring(0, u);
        }

        /// <summary>
        /// Returns null when the renderer has no MeshFilter or no mesh. Collect then records a null
        /// mesh, and the mesh fallback is skipped for that material.
        /// </summary>
        private static string MeshName(Renderer r)
        {
            var mf = r.GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : null;
        }

        // 프리팹 안 재질을 모으고 중첩된 프리팹까지 따라간다 (깊이 6까지, 한 번 본 것은 건너뜀)
        private static void Collect(GameObject go, Dictionary<IntPtr, Material> ours, Dictionary<IntPtr, Slot> slots, HashSet<IntPtr> seen, int depth)
        {
            // Native pointers identify objects, so a material reached from several renderers or
            // prefabs is stored once in ours.
            if (go == null || depth > 6 || !seen.Add(go.Pointer)) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var shared = r.sharedMaterials; // 슬롯 순서대로
                for (int i = 0; i < shared.Length; i++)
                {
                    var m = shared[i];
                    if (m == null) continue;
                    // A repeat sighting rewrites ours with the same value, while slots keeps only
                    // the first mesh and index for the material.
                    ours[m.Pointer] = m;
                    if (!slots.ContainsKey(m.Pointer))
                        slots[m.Pointer] = new Slot { Mesh = MeshName(r), Index = i };
                }
            }
            // 데칼은 모델 재질이 아니라 자식의 Decal 컴포넌트가 들고 있다
            foreach (var dec in go.GetComponentsInChildren<Decals.Decal>(true))
            {
                var dm = dec.m_decalMaterial;
                // Decal materials join ours for matching, and their components go into s_decals
                // for the disable check in TileMatPass.
                if (dm != null) { ours[dm.Pointer] = dm; s_decals.Add(dec); }
            }
            // 중첩된 프리팹 - 비활성 하위 객체까지 전부 수집
            foreach (var ps in go.GetComponentsInChildren<LG_PrefabSpawner>(true))
                if (ps.m_prefab != null) Collect(ps.m_prefab, ours, slots, seen, depth + 1);
        }

        /// <summary>
        /// The first place a material was found: mesh name and material slot index, used by the
        /// level mesh fallback in TileMatPass.
        /// </summary>
        private struct Slot
        {
            public string Mesh;
            public int Index;
        }
}
