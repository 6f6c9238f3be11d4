// Stand-in for the game's CellSound and AK (Wwise) sound API: sound players keep what they were told.
using UnityEngine;

namespace CellSound
{
    /// <summary>Wwise ids are the FNV-1 32-bit hash of the lower-case name, as the real sound bank does.</summary>
    public static partial class SoundIds
    {
        public static uint Of(string name)
        {
            uint h = 2166136261;
            foreach (char c in (name ?? "").ToLowerInvariant()) { h *= 16777619; h ^= (byte)c; }
            return h;
        }
    }
}

namespace AK
{
    /// <summary>Event ids by name; each id is the Wwise hash of its name.</summary>
    public partial class EVENTS
    {
        public static uint MUSIC_CREDITS_R8E2 => CellSound.SoundIds.Of(nameof(MUSIC_CREDITS_R8E2));
    }
}

public enum AKRESULT { AK_NotImplemented = 0, AK_Success = 1, AK_Fail = 2, AK_InvalidParameter = 31 }

/// <summary>A positioned sound emitter: remembers its position and every event posted to it.</summary>
public partial class CellSoundPlayer : Il2CppSystem.Object
{
    private static ulong s_nextId = 1;
    public readonly ulong ID = s_nextId++;
    public Vector3 Position;
    public readonly List<uint> PostedEvents = new();
    public bool Playing, Recycled;
    public float m_playTimer;
    public bool m_registred = true;

    public CellSoundPlayer() { }
    public CellSoundPlayer(Vector3 pos) { Position = pos; }

    public uint Post(uint eventID, Vector3 pos) { Position = pos; PostedEvents.Add(eventID); Playing = true; return eventID; }
    public uint Post(string eventName, Vector3 pos) => Post(CellSound.SoundIds.Of(eventName), pos);
    public void UpdatePosition(Vector3 pos) => Position = pos;
    public void Stop() => Playing = false;
    public void Recycle() { Playing = false; Recycled = true; m_registred = false; }
}

public static partial class AkSoundEngine
{
    public const ulong AK_INVALID_GAME_OBJECT = ulong.MaxValue;
    /// <summary>Output bus volumes set per (emitter, listener) pair.</summary>
    public static readonly Dictionary<(ulong, ulong), float> OutputBusVolumes = new();
}

public static partial class AkSoundEnginePINVOKE
{
    public static int CSharp_SetGameObjectOutputBusVolume(ulong emitter, ulong listener, float volume)
    {
        AkSoundEngine.OutputBusVolumes[(emitter, listener)] = volume;
        return (int)AKRESULT.AK_Success;
    }
}

/// <summary>A sound source placed in the level; its player is made when it starts playing.</summary>
public partial class CellSoundEmitter : MonoBehaviour
{
    public CellSoundEmitter(IntPtr p) : base(p) { }
    public CellSoundPlayer m_sound;
}

/// <summary>A component that plays a sound at its position.</summary>
public partial class SimpleSoundPlayer : MonoBehaviour
{
    public SimpleSoundPlayer(IntPtr p) : base(p) { }
    public CellSoundPlayer m_sound;
}
