// Stand-in for EOSExt.SecuritySensor (an ExtraObjectiveSetup extension mod): sensor definitions, sensor groups and their manager.
using EOSExt.SecuritySensor.Definition;
using ExtraObjectiveSetup.Utils;
using GameData;
using GTFO.API;
using GTFO.API.Utilities;
using Localization;
using UnityEngine;

namespace EOSExt.SecuritySensor.Definition
{
    public enum SensorType { BASIC, MOVABLE }

    public partial class SensorSettings
    {
        public SensorType SensorType { get; set; } = SensorType.BASIC;
        public Vector3 Position { get; set; }
        public float Radius { get; set; } = 2.3f;
        public Vec4 Color { get; set; } = new() { x = 0.5f, y = 0.5f, z = 0.5f, w = 0.2f };
        public LocalizedText Text { get; set; }
    }

    public partial class SensorGroupSettings
    {
        public List<SensorSettings> SensorGroup { get; set; } = new();
        public List<WardenObjectiveEventData> EventsOnTrigger { get; set; } = new();
    }
}

namespace EOSExt.SecuritySensor
{
    public enum ActiveState { DEACTIVATED, ACTIVATED }

    public partial struct SensorGroupState
    {
        public ActiveState status;
    }

    /// <summary>A standing sensor: one GameObject at the sensor's position.</summary>
    public partial class BasicSensor
    {
        public GameObject gameObject { get; internal set; }
        public SensorSettings Settings { get; internal set; }
    }

    /// <summary>A moving sensor: movableGO carries the sensor, its first child the graphics.</summary>
    public partial class MovableSensor
    {
        public GameObject movableGO { get; internal set; }
        public SensorSettings Settings { get; internal set; }
        public bool IsMoving { get; private set; } = true;

        private GameObject Graphics => movableGO != null && movableGO.transform.childCount > 0 ? movableGO.transform.GetChild(0).gameObject : null;

        public void PauseMoving() { IsMoving = false; Graphics?.SetActive(false); }
        public void ResumeMoving() { IsMoving = true; Graphics?.SetActive(true); }
    }

    public partial class SensorGroup
    {
        public int SensorGroupIndex { get; internal set; }
        public SensorGroupSettings Settings { get; internal set; }
        public SensorGroupState State { get; private set; } = new() { status = ActiveState.ACTIVATED };
        public List<BasicSensor> BasicSensors { get; } = new();
        public List<MovableSensor> MovableSensors { get; } = new();

        /// <summary>Shows (ACTIVATED) or hides the standing sensors and resumes or pauses the moving ones, on this machine only.</summary>
        public void ChangeToStateUnsynced(SensorGroupState newState)
        {
            State = newState;
            bool on = newState.status == ActiveState.ACTIVATED;
            foreach (var s in BasicSensors) s.gameObject?.SetActive(on);
            foreach (var s in MovableSensors) { if (on) s.ResumeMoving(); else s.PauseMoving(); }
        }

        /// <summary>A player entered the sensor whose GameObject has this pointer: if it is one of this group's sensors and the
        /// group is active, the group's trigger events run (this machine is the master). True if they ran.</summary>
        public bool TriggerSensor(IntPtr pointer)
        {
            if (State.status != ActiveState.ACTIVATED) return false;
            bool ours = BasicSensors.Any(s => s.gameObject != null && s.gameObject.Pointer == pointer)
                || MovableSensors.Any(s => s.movableGO != null && s.movableGO.Pointer == pointer);
            if (!ours) return false;
            var events = new Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData>();
            foreach (var e in Settings?.EventsOnTrigger ?? new()) events.Add(e);
            WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(events, eWardenObjectiveEventTrigger.None, true, 0f, null);
            return true;
        }

        internal void Destroy()
        {
            foreach (var s in BasicSensors) if (s.gameObject != null) UnityEngine.Object.Destroy(s.gameObject);
            foreach (var s in MovableSensors) if (s.movableGO != null) UnityEngine.Object.Destroy(s.movableGO);
        }
    }

    public partial class SecuritySensorManager
    {
        public const string SENSOR_PREFAB = "Assets/SecuritySensor/CircleSensor.prefab";

        public static SecuritySensorManager Current { get; set; } = new();

        public List<SensorGroup> SensorGroups { get; } = new();

        /// <summary>Builds a group's sensors: the circle-sensor prefab (if loaded) or an empty object at each position.</summary>
        public SensorGroup BuildSensorGroup(SensorGroupSettings sensorGroupSettings)
        {
            var group = new SensorGroup { SensorGroupIndex = SensorGroups.Count, Settings = sensorGroupSettings };
            foreach (var s in sensorGroupSettings.SensorGroup)
            {
                if (s.SensorType == SensorType.MOVABLE)
                {
                    var root = new GameObject("MovableSensor");
                    root.transform.position = s.Position;
                    Spawn(s).transform.SetParent(root.transform, false);
                    group.MovableSensors.Add(new MovableSensor { movableGO = root, Settings = s });
                }
                else
                {
                    var go = Spawn(s);
                    go.transform.position = s.Position;
                    group.BasicSensors.Add(new BasicSensor { gameObject = go, Settings = s });
                }
            }
            SensorGroups.Add(group);
            EOSLogger.Debug($"SecuritySensorManager: built sensor group {group.SensorGroupIndex} ({group.BasicSensors.Count} basic, {group.MovableSensors.Count} movable)");
            return group;
        }

        private static GameObject Spawn(SensorSettings s)
        {
            var prefab = AssetAPI.GetLoadedAsset<GameObject>(SENSOR_PREFAB);
            var go = prefab != null ? UnityEngine.Object.Instantiate(prefab) : new GameObject("SecuritySensor");
            go.transform.localScale = new Vector3(s.Radius, s.Radius, s.Radius);
            return go;
        }

        /// <summary>A sensor definition file changed: every group is built again from its definition.</summary>
        private void FileChanged(LiveEditEventArgs e)
        {
            var defs = SensorGroups.Select(g => g.Settings).ToList();
            foreach (var g in SensorGroups) g.Destroy();
            SensorGroups.Clear();
            foreach (var d in defs) BuildSensorGroup(d);
        }
    }
}
