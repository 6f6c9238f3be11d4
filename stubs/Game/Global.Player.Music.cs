// Stand-in for the game's global-namespace music and settings types: music manager and machine, drama state, audio settings.
using UnityEngine;

public enum MUS_State
{
    MasterMusicStand5_ExploreExp, MasterMusicStand5_ExploreExpEx, MasterMusicStand5_ExplorationExp, MasterMusicStand5_IntensityUpExp,
    MasterMusicStand5_CombatExp, MasterMusicStand5_CombatExpEx, MasterMusicStand5_CombatExp_EventWaveSurgeNeedAlarm,
    MasterMusicStand5_CombatExpEx_EventWaveSurgeNeedAlarm, MasterMusicStand5_SecurityNeedAlarmExp, MasterMusicStand5_SecurityNeedAlarmExpEx,
    MasterMusicStand5_SecurityNeedAlarmExpMoment, MasterMusicStand5_SecurityNeedAlarmExpExMoment,
}

/// <summary>The music state machine: keeps the state it was last changed to.</summary>
public partial class MusicMachine : Il2CppSystem.Object
{
    public MUS_State CurrentState;
    public void ChangeState(MUS_State state) => CurrentState = state;
}

public partial class MusicManager : MonoBehaviour
{
    public MusicManager(IntPtr p) : base(p) { }
    public static MusicManager Current { get; set; }
    public MusicMachine m_machine = new();
}

public enum DRAMA_State { ElevatorIdle = 0, Exploration = 1, Alert = 2, Sneaking = 3, Encounter = 4, Combat = 5, Survival = 6 }

/// <summary>The game's tension state, set by the host.</summary>
public static partial class DramaManager
{
    public static DRAMA_State CurrentStateEnum { get; set; }
}

/// <summary>A setting value.</summary>
public partial class CellSettingFloat : Il2CppSystem.Object
{
    public float Value;
    public CellSettingFloat() { }
    public CellSettingFloat(float v) { Value = v; }
}

public partial class CellSettingsAudio : Il2CppSystem.Object
{
    public CellSettingFloat MasterVolume = new(1f), SFXVolume = new(1f), MusicVolume = new(1f);
}

public partial class CellSettingsData : Il2CppSystem.Object
{
    public CellSettingsAudio Audio = new();
}

/// <summary>The user's settings, set by the host.</summary>
public static partial class CellSettingsManager
{
    public static CellSettingsData SettingsData { get; set; } = new();
}
