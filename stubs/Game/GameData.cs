// Stand-in for the game's GameData namespace: data blocks kept in a registry by persistentID, warden event data and enums.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using Localization;
using UnityEngine;

namespace GameData
{
    /// <summary>Base of every data block: a registry of the blocks of type T, keyed by persistentID.</summary>
    public partial class GameDataBlockBase<T> : Il2CppSystem.Object where T : GameDataBlockBase<T>
    {
        private static readonly Dictionary<uint, T> s_blocks = new();

        public uint persistentID;
        public string name;

        /// <summary>Registers (or replaces) a block under its persistentID; the host and tests fill the registry with it.</summary>
        public static void AddBlock(T block) => s_blocks[block.persistentID] = block;
        public static T GetBlock(uint persistentID) => s_blocks.TryGetValue(persistentID, out var b) ? b : null;
        /// <summary>Every registered block, in persistentID order.</summary>
        public static Il2CppReferenceArray<T> GetAllBlocks() => new(s_blocks.Values.OrderBy(b => b.persistentID).ToArray());
    }

    public partial class ItemDataBlock : GameDataBlockBase<ItemDataBlock> { }

    public partial class ChainedPuzzleDataBlock : GameDataBlockBase<ChainedPuzzleDataBlock>
    {
        public string PublicAlarmName = "";
        /// <summary>The scans of the puzzle in order; ChainedPuzzleManager.CreatePuzzleInstance makes one core per entry.</summary>
        public Il2CppSystem.Collections.Generic.List<ChainedPuzzleComponent> ChainedPuzzle = new();
    }
    public partial class ChainedPuzzleComponent : Il2CppSystem.Object { }

    public partial class ArchetypeDataBlock : GameDataBlockBase<ArchetypeDataBlock>
    {
        public float Damage, PrecisionDamageMulti, StaggerDamageMulti, CostOfBullet, DefaultReloadTime;
        public float AimTransitionTime, EquipTransitionTime, SpecialChargetupTime, SpecialCooldownTime;
        public float ShotDelay, HipFireSpread, AimSpread, BurstDelay;
        public int DefaultClipSize, ShotgunBulletCount, ShotgunConeSize, ShotgunBulletSpread, BurstShotCount;
        public bool PiercingBullets;
        public int PiercingDamageCountLimit;
        public Vector2 DamageFalloff;
    }

    public partial class EnemyDataBlock : GameDataBlockBase<EnemyDataBlock>
    {
        public uint MovementDataId, SFXDataId;
        public Il2CppSystem.Collections.Generic.List<ModelData> ModelDatas = new();
    }
    public partial class ModelData : Il2CppSystem.Object { public Vector2 SizeRange; }
    public partial class EnemyMovementDataBlock : GameDataBlockBase<EnemyMovementDataBlock>
    {
        /// <summary>Bit mask of Enemies.EnemyLocomotion.AnimatorControllerHandleName values.</summary>
        public int AnimationControllers;
    }
    public partial class EnemySFXDataBlock : GameDataBlockBase<EnemySFXDataBlock>
    {
        public uint SFX_ID_walk, SFX_ID_run, SFX_ID_heartbeatPulse, SFX_ID_hibernateIdle, SFX_ID_hibernateWakeUp, SFX_ID_hibernateDetectionStart;
    }

    public partial class WardenObjectiveDataBlock : GameDataBlockBase<WardenObjectiveDataBlock>
    {
        public Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData> EventsOnActivate = new();
        public Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData> EventsOnElevatorLand = new();
        public Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData> EventsOnGotoWin = new();
    }

    public partial class PlayerDataBlock : GameDataBlockBase<PlayerDataBlock>
    {
        public float walkMoveSpeed, runMoveSpeed, airMoveSpeed, crouchMoveSpeed;
        public int AmmoStandardMaxCap, AmmoSpecialMaxCap;
    }

    public partial class SurvivalWaveSettingsDataBlock : GameDataBlockBase<SurvivalWaveSettingsDataBlock> { }
    public partial class SurvivalWavePopulationDataBlock : GameDataBlockBase<SurvivalWavePopulationDataBlock> { }
    public partial class GearCategoryDataBlock : GameDataBlockBase<GearCategoryDataBlock> { }

    public partial class ExpeditionBalanceDataBlock : GameDataBlockBase<ExpeditionBalanceDataBlock>
    {
        public float HealthPerZone, WeaponAmmoPerZone, ToolAmmoPerZone;
    }

    public partial class RundownDataBlock : GameDataBlockBase<RundownDataBlock>
    {
        public Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> TierA = new(), TierB = new(), TierC = new(), TierD = new(), TierE = new();
    }

    /// <summary>One expedition of a rundown tier.</summary>
    public partial class ExpeditionInTierData : Il2CppSystem.Object
    {
        public bool Enabled = true;
        public bool ExcludeFromProgression;
        public uint LevelLayoutData;
    }

    /// <summary>One warden event: its type, when it runs and the values the event reads.</summary>
    public partial class WardenObjectiveEventData : Il2CppSystem.Object
    {
        public eWardenObjectiveEventType Type;
        public eWardenObjectiveEventTrigger Trigger;
        public LG_LayerType Layer;
        public float Delay;
        public float Duration;
        public bool Enabled;
        public int Count;
        public string WorldEventObjectFilter = "";
        public uint SoundID;
        public float FogTransitionDuration;
        public LocalizedText WardenIntel;
        public LocalizedText CustomSubObjectiveHeader;
        public LocalizedText CustomSubObjective;
    }

    /// <summary>
    /// Only three event types are declared here, while the game's enum has many more, so a value
    /// read from data that is not among these three has no name in this stub.
    /// </summary>
    public enum eWardenObjectiveEventType
    {
        None = 0,
        StopEnemyWaves = 10,
        UpdateCustomSubObjective = 14,
    }
    public enum eWardenObjectiveEventTrigger { None = 0, OnStart = 1, OnMid = 2, OnEnd = 3 }
    public enum eRundownTier { TierA = 1, TierB = 2, TierC = 3, TierD = 4, TierE = 5 }
    public enum eWeaponFireMode { Semi = 0, Auto = 1, Burst = 2 }
}
