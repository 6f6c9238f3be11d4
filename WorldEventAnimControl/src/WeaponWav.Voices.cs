using UnityEngine;

namespace WorldEventAnimControl;

internal static partial class WeaponWav {
    private const int VOICES = 8;
    private static GameObject s_voices;

    // the voice pool OnFire rotates through: one object per voice, each with its own source,
    // low-pass and reverb filter; made once and again if the objects were destroyed
    private static void Sources() {
        if (s_voices != null && s_src != null) return;
        s_voices = new GameObject("Bridetia_WeaponWav");
        UnityEngine.Object.DontDestroyOnLoad(s_voices);
        s_src = new AudioSource[VOICES];
        s_lp = new AudioLowPassFilter[VOICES];
        s_rv = new AudioReverbFilter[VOICES];
        s_rv0 = new float[VOICES];
        s_rf0 = new float[VOICES];
        for (int i = 0; i < VOICES; ++i) {
            var go = new GameObject($"Voice{i}");
            go.transform.SetParent(s_voices.transform, false);
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 0f; // distance is applied by OnFire itself
            s_src[i] = src;
            s_lp[i] = go.AddComponent<AudioLowPassFilter>();
            s_lp[i].enabled = false; // far shots use the pre-filtered copies
            s_rv[i] = go.AddComponent<AudioReverbFilter>();
            s_rv[i].enabled = false;
        }
        s_cur = 0;
        // new filters start at their defaults, so the next rule writes them again
        s_rvAmount = -1f;
        s_rvPreset = "";
    }

    // one WAV file as a clip, for UnityLoopSound
    internal static AudioClip LoadClip(string path) {
        var d = ReadWav(path, 1f, out int ch, out int rate);
        return MakeClip("Bridetia_" + Path.GetFileNameWithoutExtension(path), d, ch, rate);
    }
}
