/*
 * Plays an extra WAV from the plugin folder on top of the game's own gunshot whenever a bullet
 * weapon fires. A ticker's Update calls Tick, which once a second checks the JSON config's write
 * time and, when it changes, reloads the rules. For each rule it decodes a 16-bit WAV, bakes in an
 * optional reverb tail and builds three low-passed copies for distance. Harmony postfixes on the
 * two Fire methods call OnFire, which matches the weapon archetype's persistent ID against the
 * rules and, for other players, scales volume and cutoff by distance. It then plays the chosen
 * clip on the next voice of a round-robin pool, reading the static clip tables that Tick rebuilds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx.Logging;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using UnityEngine;

namespace WorldEventAnimControl;

// === Player gunshots: weapon archetypes play an extra WAV from the plugin's folder,
// optionally muffled by a distance low-pass for other players; the clip follows the game's
// Master x SFX volume ===

internal class WeaponTuneTicker : MonoBehaviour {
    public WeaponTuneTicker(IntPtr ptr) : base(ptr) { }
    /// <summary>
    /// Any exception from WeaponTune.Tick is logged as a warning instead of escaping Update.
    /// </summary>
    private void Update() {
        try { WeaponTune.Tick(); }
        catch (Exception e) { EntryPoint.L.LogWarning($"WEAPONTUNE {e.Message}"); }
    }
}

internal static partial class WeaponWav {
    /// <summary>
    /// One JSON rule: the archetype IDs it matches, a WAV file relative to Dir, and its mixing
    /// settings; property names match case-insensitively through s_json.
    /// </summary>
    private class Rule {
        public string Name { get; set; } = "";
        public List<uint> ArchetypeIDs { get; set; } = new();
        public string File { get; set; } = "";
        /// <summary>
        /// Multiplies samples at decode time before they are clamped to -1..1, so a gain above 1
        /// can clip.
        /// </summary>
        public float Gain { get; set; } = 1f;
        public float Volume { get; set; } = 1f;
        /// <summary>
        /// VolumeOthers is the base level for other players' shots before distance falloff; Volume
        /// is used for own shots.
        /// </summary>
        public float VolumeOthers { get; set; } = 1f;
        /// <summary>
        /// Other players' shots at or beyond this range are not played, and none are played when it
        /// is zero or less.
        /// </summary>
        public float MaxDistance { get; set; } = 80f;
        public bool FollowGameVolume { get; set; } = true;
        /// <summary>
        /// Cutoff reached at MaxDistance; zero or less disables both the far copies and the
        /// distance low-pass.
        /// </summary>
        public float MuffleHz { get; set; } = 1400f;
        // baked ambience wash: preset name and how much, 0..1
        public float Reverb { get; set; } = 0.35f;
        public string ReverbPreset { get; set; } = "Stonecorridor";
    }
    private class Config {
        public bool Enabled { get; set; } = true;
        public List<Rule> Rules { get; set; } = new();
    }

    private static readonly JsonSerializerOptions s_json = new() {
        ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true
    };
    private static string Dir => Path.Combine(Path.GetDirectoryName(typeof(WeaponWav).Assembly.Location) ?? "", "WorldEventAnimControl");
    private static string ConfigPath => Path.Combine(Dir, "WeaponWav.json");
    /// <summary>
    /// Starts disabled, so nothing plays until a config file is found and parsed.
    /// </summary>
    private static Config s_cfg = new() { Enabled = false };
    /// <summary>
    /// Last seen config write time; MinValue also means 'no file', so with no file present Tick
    /// never loads anything.
    /// </summary>
    private static DateTime s_time = DateTime.MinValue;
    private static readonly Dictionary<Rule, AudioClip> s_clips = new();
    private static readonly Dictionary<Rule, AudioClip[]> s_far = new(); // three low-passed copies per rule, selected by achieved distance
    /// <summary>
    /// Cutoff in Hz of each far copy, index-matched to s_far.
    /// </summary>
    private static readonly Dictionary<Rule, float[]> s_farHz = new();
    private static float s_next;
    private static AudioSource[] s_src;
    private static AudioLowPassFilter[] s_lp;
    private static AudioReverbFilter[] s_rv;
    /// <summary>
    /// Each voice's preset reverb and reflections levels, saved before the filter is switched to
    /// User so the amount offset starts from the preset's values.
    /// </summary>
    private static float[] s_rv0, s_rf0;
    /// <summary>
    /// A start time of -10 makes the first GameVolume call read the settings.
    /// </summary>
    private static float s_gameVol = 1f, s_gameVolAt = -10f;
    private static string s_rvPreset = "";
    /// <summary>
    /// -1 never equals a clamped amount, so the first SetReverb call always applies.
    /// </summary>
    private static float s_rvAmount = -1f;
    /// <summary>
    /// s_cur is the next voice in the pool; s_logged caps shot and error logging and is reset on
    /// each reload.
    /// </summary>
    private static int s_cur, s_logged;

    public static void Tick() {
        // Throttled to one check a second on unscaled time, so pause or time scale does not stop
        // reloads.
        if (Time.unscaledTime < s_next) return;
        s_next = Time.unscaledTime + 1f;
        try {
            var t = File.Exists(ConfigPath) ? File.GetLastWriteTimeUtc(ConfigPath) : DateTime.MinValue;
            if (t == s_time) return;
            // Stored before parsing, so a file that fails to parse is not retried until it is
            // written again.
            s_time = t;
            s_cfg = t != DateTime.MinValue ? JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json) ?? new Config { Enabled = false } : new Config { Enabled = false };
            // Old clips are dropped first, so rules removed from the file stop matching.
            s_clips.Clear();
            s_far.Clear();
            s_farHz.Clear();
            s_logged = 0;
            foreach (var r in s_cfg.Rules) {
                // A bad or missing WAV only logs a warning and leaves that rule without a clip, so
                // OnFire never matches it.
                try {
                    var c = LoadRule(r);
                    EntryPoint.L.LogInfo($"WEAPONWAV '{r.Name}': {r.File} {c.length:F2} s, {c.channels} ch, {c.frequency} Hz, archetypes [{string.Join(", ", r.ArchetypeIDs)}]");
                } catch (Exception e) { EntryPoint.L.LogWarning($"WEAPONWAV '{r.Name}' {r.File}: {e.Message}"); }
            }
            // The listener and voice pool are set up only once at least one clip has loaded.
            if (s_clips.Count > 0) {
                UnityLoopSound.EnsureListener();
                Sources();
            }
            EntryPoint.L.LogInfo($"WEAPONWAV config: Enabled {s_cfg.Enabled}, {s_cfg.Rules.Count} rules, {s_clips.Count} clips");
        }
        catch (Exception e) { EntryPoint.L.LogWarning($"WEAPONWAV config: {e.Message}"); }
    }

    // game master x sfx volumes (percent or fraction), cached for a second
    private static float GameVolume() {
        if (Time.unscaledTime - s_gameVolAt < 1f) return s_gameVol;
        s_gameVolAt = Time.unscaledTime;
        try {
            var a = CellSettingsManager.SettingsData?.Audio;
            if (a == null) return s_gameVol;
            // Missing settings count as full volume.
            float m = a.MasterVolume != null ? a.MasterVolume.Value : 1f, q = a.SFXVolume != null ? a.SFXVolume.Value : 1f;
            // Values above 1.5 are read as percent: Master 80 and SFX 0.5 give 0.8 x 0.5 = 0.4.
            if (m > 1.5f) m /= 100f;
            if (q > 1.5f) q /= 100f;
            s_gameVol = Mathf.Clamp01(m) * Mathf.Clamp01(q);
        } catch { }
        return s_gameVol;
    }

    // sets each voice's reverb filter from the rule's preset and amount; the dry signal stays at full level
    private static void SetReverb(Rule r) {
        float amount = Mathf.Clamp01(r.Reverb);
        string preset = r.ReverbPreset ?? "";
        // Filters are only touched when the amount or the preset changes.
        if (amount == s_rvAmount && preset == s_rvPreset) return;
        s_rvAmount = amount;
        s_rvPreset = preset;
        for (int i = 0; i < s_rv.Length; ++i) {
            var rv = s_rv[i];
            if (rv == null) continue;
            try {
                // A zero amount or an unknown preset name (matched case-insensitively) disables
                // that voice's filter.
                if (amount <= 0.001f || !Enum.TryParse(preset, true, out AudioReverbPreset p)) { rv.enabled = false; continue; }
                rv.reverbPreset = p; // assigning a preset resets filter values to that preset's defaults
                s_rv0[i] = rv.reverbLevel;
                s_rf0[i] = rv.reflectionsLevel;
                rv.reverbPreset = AudioReverbPreset.User;
                // The amount becomes a millibel offset of 2000 x log10(amount): 0.35 gives about
                // -912, and the 0.01 floor limits it to -4000.
                float db = 2000f * Mathf.Log10(Mathf.Max(0.01f, amount));
                rv.dryLevel = 0f;
                rv.reverbLevel = Mathf.Max(-10000f, s_rv0[i] + db);
                rv.reflectionsLevel = Mathf.Max(-10000f, s_rf0[i] + db);
                rv.enabled = true;
            } catch (Exception e) { if (s_logged++ < 6) EntryPoint.L.LogWarning($"WEAPONWAV reverb: {e.Message}"); }
        }
        EntryPoint.L.LogInfo($"WEAPONWAV reverb '{preset}' amount {amount:F2}");
    }

    public static void OnFire(BulletWeapon w, bool other) {
        try {
            // Nothing plays while disabled, with no clips loaded, or for a null weapon.
            if (!s_cfg.Enabled || s_clips.Count == 0 || w == null) return;
            var a = ((ItemEquippable)w).ArchetypeData; // rules match the archetype's persistent id
            if (a == null) return;
            uint archetypeID = a.persistentID;
            // Only the first rule found that lists the archetype and has a clip plays; the return
            // after PlayOneShot ends the loop.
            foreach (var kv in s_clips) {
                var r = kv.Key;
                if (r.ArchetypeIDs == null || !r.ArchetypeIDs.Contains(archetypeID) || kv.Value == null) continue;
                float vol = Mathf.Clamp01(r.Volume);
                float hz = 22000f;
                if (other) { // other players: quieter and heavier low-passed with distance, silent past MaxDistance
                    var local = PlayerManager.GetLocalPlayerAgent();
                    if (local == null) return;
                    float d = (w.transform.position - local.Position).magnitude;
                    if (r.MaxDistance <= 0f || d >= r.MaxDistance) return;
                    float f = 1f - d / r.MaxDistance; // 1 at the source, 0 at MaxDistance
                    // Square falloff: with MaxDistance 80 and d 60, f is 0.25 and the volume is
                    // VolumeOthers x 0.0625.
                    vol = Mathf.Clamp01(r.VolumeOthers) * f * f;
                    // The cutoff slides on a log scale from 22000 Hz at the shooter to MuffleHz at
                    // MaxDistance: with MuffleHz 1400, f 0.25 gives about 2787 Hz.
                    if (r.MuffleHz > 0f) hz = 22000f * Mathf.Pow(Mathf.Clamp(r.MuffleHz, 200f, 22000f) / 22000f, 1f - f);
                }
                float gv = r.FollowGameVolume ? GameVolume() : 1f;
                vol *= gv;
                // Runs before each shot because s_src must be filled for the index below.
                Sources();
                var src = s_src[s_cur];
                // Round-robin over the pool, so rapid shots do not cut each other off.
                s_cur = (s_cur + 1) % s_src.Length;
                var clip = kv.Value;
                // Own shots and cutoffs of 21000 Hz or more keep the unfiltered clip.
                if (other && hz < 21000f && s_far.TryGetValue(r, out var copies) && s_farHz.TryGetValue(r, out var hzs)) {
                    // copies carry their own muffle, pick the one nearest the achieved cutoff
                    float best = Mathf.Abs(Mathf.Log(22000f / hz));
                    // A copy replaces the clip only when its cutoff is nearer in log terms: for
                    // 2787 Hz, copies near 8782, 3507 and 1400 Hz score 1.15, 0.23 and 0.69, so
                    // the 3507 Hz copy plays.
                    for (int k = 0; k < copies.Length; ++k) { float dist = Mathf.Abs(Mathf.Log(hzs[k] / hz)); if (dist < best && copies[k] != null) { best = dist; clip = copies[k]; } }
                }
                // The muffle comes from the baked copy; hz sets no filter here.
                src.PlayOneShot(clip, vol);
                if (s_logged++ < 3) EntryPoint.L.LogInfo($"WEAPONWAV shot '{r.Name}' archetype {archetypeID} {(other ? "other player" : "own")} volume {vol:F2} (game volume x{gv:F2}, low-pass {hz:F0} Hz)");
                return;
            }
        } catch (Exception e) { if (s_logged++ < 6) EntryPoint.L.LogWarning($"WEAPONWAV: {e.Message}"); }
    }

    private static AudioClip LoadRule(Rule r) {
        // The path is relative to Dir, and the far copies' names extend this clip name.
        string path = Path.Combine(Dir, r.File), name = "Bridetia_" + Path.GetFileNameWithoutExtension(path);
        var wav = ReadWav(path, r.Gain, out int ch, out int rate);
        float amount = Mathf.Clamp01(r.Reverb);
        // Reverb is baked in before the far copies are made, so each copy muffles the tail as
        // well.
        if (amount > 0.001f) wav = Reverb(wav, ch, rate, amount, r.ReverbPreset ?? "");
        var clip = MakeClip(name, wav, ch, rate);
        s_clips[r] = clip;
        if (r.MuffleHz > 0f) { // distance copies at three cutoffs between 22kHz and the configured muffle
            float hi = Mathf.Clamp(r.MuffleHz, 200f, 20000f);
            var hzs = new float[3];
            var copies = new AudioClip[3];
            for (int i = 0; i < 3; ++i) {
                // Cutoffs step evenly on a log scale toward hi: with MuffleHz 1400 they are about
                // 8782, 3507 and 1400 Hz.
                hzs[i] = 22000f * Mathf.Pow(hi / 22000f, (i + 1) / 3f);
                copies[i] = MakeClip($"{name}_lp{hzs[i]:F0}", LowPass(wav, ch, rate, hzs[i]), ch, rate);
            }
            s_far[r] = copies;
            s_farHz[r] = hzs;
            EntryPoint.L.LogInfo($"WEAPONWAV '{r.Name}': reverb {amount:F2} '{r.ReverbPreset}' mixed in, far copies cut at {hzs[0]:F0} / {hzs[1]:F0} / {hzs[2]:F0} Hz");
        }
        return clip;
    }

    private static AudioClip MakeClip(string name, float[] d, int channels, int rate) {
        var arr = new Il2CppStructArray<float>(d.Length);
        for (int i = 0; i < d.Length; ++i) arr[i] = d[i];
        // The length is in frames, interleaved samples divided by channels; stream false keeps all
        // data in the clip.
        var c = AudioClip.Create(name, d.Length / channels, channels, rate, false);
        c.SetData(arr, 0);
        // Keeps the clip from being freed by unused-asset cleanup.
        c.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return c;
    }

    // two passes of a one-pole low-pass per channel: 12 dB a octave, cut at hz
    private static float[] LowPass(float[] d, int ch, int rate, float hz) {
        var o = (float[])d.Clone();
        // Smoothing coefficient for the cutoff: 1400 Hz at 48000 Hz gives about 0.167.
        float a = 1f - (float)Math.Exp(-2 * Math.PI * hz / rate);
        for (int pass = 0; pass < 2; ++pass)
            for (int c = 0; c < ch; ++c) {
                float y = 0f;
                // Stepping by ch walks one interleaved channel; y restarts at zero for each
                // channel and pass.
                for (int i = c; i < o.Length; i += ch) { y += a * (o[i] - y); o[i] = y; }
            }
        return o;
    }

    // classic algorithmic wash: four parallel feedback combs feeding two all-passes, tail appended,
    // low-passed to darken like air, mixed over the dry signal. amount scales the wet level.
    private static float[] Reverb(float[] d, int ch, int rate, float amount, string preset) {
        // Unknown or empty presets fall back to 1.2 seconds.
        float rt60 = preset.ToLowerInvariant() switch { // seconds the combs ring before they fade to silence
            "room" => 0.5f, "hallway" => 0.9f, "stonecorridor" => 1.3f, "cave" => 2f, "hangar" => 2.6f, _ => 1.2f
        };
        // The output grows by rt60 seconds of frames so the tail can ring out: 1.3 s at 48000 Hz
        // adds 62400 frames.
        int n = d.Length / ch, tail = (int)(rt60 * rate), len = n + tail;
        var o = new float[len * ch];
        var combs = new double[] { 29.7, 37.1, 41.1, 43.7 };
        var allps = new double[] { 5.0, 1.7 };
        for (int c = 0; c < ch; ++c) {
            var m = new float[len];
            foreach (double ms in combs) {
                double dly = ms + c * 0.73; // slight per-channel offset so left and right do not comb identically
                int lag = Math.Max(1, (int)(dly * rate / 1000)), buf = 0;
                // Feedback makes each comb fall 60 dB over rt60: 29.7 ms with rt60 1.3 gives about
                // 0.854.
                float fb = (float)Math.Pow(10, -3 * (dly / 1000) / rt60);
                var z = new float[lag];
                for (int i = 0; i < len; ++i) {
                    float x = i < n ? d[i * ch + c] : 0f;
                    // Reading before writing the circular buffer yields the sample from lag steps
                    // ago.
                    float y = z[buf];
                    z[buf] = x + y * fb;
                    if (++buf >= lag) buf = 0;
                    // Each of the four combs adds a quarter, keeping the sum near input level.
                    m[i] += y * 0.25f;
                }
            }
            foreach (double ms in allps) { // all-pass diffusion, g = 0.7
                int dly = Math.Max(1, (int)(ms * rate / 1000)), buf = 0;
                var z = new float[dly];
                for (int i = 0; i < len; ++i) {
                    float x = m[i];
                    float zd = z[buf];
                    float y = -0.7f * x + zd;
                    z[buf] = x + 0.7f * y;
                    if (++buf >= dly) buf = 0;
                    m[i] = y;
                }
            }
            float k = 1f - (float)Math.Exp(-2 * Math.PI * 4500 / rate); // one-pole low-pass at 4500 Hz
            // amount 0.35 gives wet 0.385; the dry plus wet sum is clamped to -1..1.
            float lp = 0f, wet = amount * 1.1f; // dry stays as it is, the wash is added over it
            for (int i = 0; i < len; ++i) {
                lp += k * (m[i] - lp);
                float dry = i < n ? d[i * ch + c] : 0f;
                o[i * ch + c] = Math.Clamp(dry + lp * wet, -1f, 1f);
            }
        }
        return o;
    }

    // reads a 16 bit PCM wav, scales it by the gain, returns the interleaved samples, channel count and rate
    private static float[] ReadWav(string path, float gain, out int channels, out int rate) {
        var f = File.ReadAllBytes(path);
        // The chunk scan starts at 12, past the RIFF header; fmt fields sit at fixed offsets from
        // the chunk start: channels +10, rate +12, bits +22.
        int o = 12, bits = 0, data = 0, count = 0;
        channels = 0;
        rate = 0;
        while (o + 8 <= f.Length) {
            string id = System.Text.Encoding.ASCII.GetString(f, o, 4);
            int size = BitConverter.ToInt32(f, o + 4);
            if (id == "fmt ") {
                channels = BitConverter.ToInt16(f, o + 10);
                rate = BitConverter.ToInt32(f, o + 12);
                bits = BitConverter.ToInt16(f, o + 22);
            }
            else if (id == "data") {
                data = o + 8;
                // The data size is capped to the bytes actually present in the file.
                count = Math.Min(size, f.Length - data);
                break;
            }
            // Chunks are padded to even length, hence the added size & 1.
            o += 8 + size + (size & 1);
        }
        // The exception is caught per rule in Tick.
        if (bits != 16 || channels <= 0 || count <= 0) throw new InvalidDataException($"not a 16 bit PCM wav (bits {bits}, ch {channels})");
        int n = count / 2;
        var d = new float[n];
        // Samples map from -32768..32767 to -1..~1, then gain and clamp: gain 2 turns 20000 into
        // about 1.22, clamped to 1.
        for (int i = 0; i < n; ++i) d[i] = Math.Clamp(BitConverter.ToInt16(f, data + i * 2) / 32768f * gain, -1f, 1f);
        return d;
    }
}

// Own shots go through BulletWeapon.Fire, other players' through BulletWeaponSynced.Fire; the file plays
// as an extra one-shot next to the game's own gunshot sound.
[HarmonyPatch(typeof(BulletWeapon), "Fire")]
internal static class WeaponWavFirePatch {
    private static void Postfix(BulletWeapon __instance) {
        // Instances that are BulletWeaponSynced are skipped here and played by the synced patch as
        // other players' shots.
        if (__instance.TryCast<BulletWeaponSynced>() == null) WeaponWav.OnFire(__instance, false); // synced weapons are handled by their own patch, never twice
    }
}

// other players' weapons: quieter and muffled with distance
[HarmonyPatch(typeof(BulletWeaponSynced), "Fire")]
internal static class WeaponWavSyncedFirePatch {
    private static void Postfix(BulletWeaponSynced __instance) => WeaponWav.OnFire(__instance, true);
}

internal class WeaponWavTicker : MonoBehaviour {
    public WeaponWavTicker(IntPtr ptr) : base(ptr) { }
    /// <summary>
    /// Runs every frame, while Tick throttles itself to one check a second.
    /// </summary>
    private void Update() => WeaponWav.Tick();
}
