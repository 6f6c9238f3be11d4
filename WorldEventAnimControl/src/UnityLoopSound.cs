using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorldEventAnimControl;

// 사운드 ID 에 맞는 WAV 파일(WorldEventAnimControl/LoopSound/<ID>.wav)이 있으면 게임 사운드 대신
// 유니티 AudioSource 로 반복 재생한다. 파일이 없으면 TryStart 가 false 를 돌려 LoopSound 가 맡는다.
internal static class UnityLoopSound
{
    private static string Dir => Path.Combine(Path.GetDirectoryName(typeof(UnityLoopSound).Assembly.Location) ?? "", "WorldEventAnimControl", "LoopSound");

    private static readonly Dictionary<uint, AudioSource> s_loops = new();
    private static AudioListener? s_listener;
    private static GameObject? s_root;

    public static bool TryStart(uint id, float volume)
    {
        var path = Path.Combine(Dir, id + ".wav");
        if (!File.Exists(path)) return false;
        try
        {
            Stop(id);
            var clip = WeaponWav.LoadClip(path);
            EnsureListener();
            if (s_root == null)
            {
                s_root = new GameObject("Bridetia_UnityLoopSound");
                UnityEngine.Object.DontDestroyOnLoad(s_root);
            }
            var go = new GameObject($"Loop{id}");
            go.transform.SetParent(s_root.transform, false);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.spatialBlend = 0f;
            // The event's volume runs 0..4; a Unity source tops out at 1.
            src.volume = Mathf.Clamp01(volume);
            src.Play();
            s_loops[id] = src;
            EntryPoint.L.LogInfo($"LoopSound start {id} (WAV {clip.length:F2} s) volume {src.volume:F2}");
            return true;
        }
        catch (Exception e)
        {
            EntryPoint.L.LogWarning($"LoopSound WAV {id}: {e.Message}");
            return false;
        }
    }

    public static void Stop(uint id)
    {
        if (!s_loops.Remove(id, out var src)) return;
        try { if (src != null) { src.Stop(); UnityEngine.Object.Destroy(src.gameObject); } } catch { }
        EntryPoint.L.LogInfo($"LoopSound stop {id} (WAV)");
    }

    public static void StopAll()
    {
        foreach (var id in new List<uint>(s_loops.Keys)) Stop(id);
    }

    // Drops loops whose object went away with the scene, and keeps the listener.
    public static void Tick()
    {
        if (s_loops.Count == 0) return;
        foreach (var id in new List<uint>(s_loops.Keys))
            if (s_loops[id] == null) s_loops.Remove(id);
        if (s_loops.Count > 0) EnsureListener();
    }

    // The game plays through its own sound engine, so Unity's audio needs a listener of its own:
    // on the main camera when there is one.
    public static void EnsureListener()
    {
        if (s_listener != null && s_listener.enabled) return;
        var found = UnityEngine.Object.FindObjectsOfType<AudioListener>();
        if (found.Length > 0) { s_listener = found[0]; return; }
        var cam = Camera.main;
        GameObject go;
        if (cam != null) go = cam.gameObject;
        else { go = new GameObject("Bridetia_AudioListener"); UnityEngine.Object.DontDestroyOnLoad(go); }
        s_listener = go.AddComponent<AudioListener>();
        EntryPoint.L.LogInfo($"AudioListener added to '{go.name}'");
    }
}
