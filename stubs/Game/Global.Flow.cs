// Stand-in for the game's global-namespace game flow types: warden objectives and events, rundown, game state, world events, elevator.
using System.Collections;
using System.Reflection;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using Localization;
using UnityEngine;

/// <summary>Runs warden events and judges the expedition. The host or a test sets Current; delayed events wait on it
/// (one is made when none is set).</summary>
public partial class WardenObjectiveManager : MonoBehaviour
{
    public WardenObjectiveManager(IntPtr p) : base(p) { }
    public static WardenObjectiveManager Current { get; set; }

    /// <summary>Runs each event whose trigger matches (any event with ignoreTrigger) and, when onlyTypes is given, whose
    /// type is in it. An event waits its Delay (less currentDuration) first. Event types registered with
    /// ExtraObjectiveSetup go to that mod's handler, as its patch does in the game; the game's own events show
    /// their warden intel.</summary>
    public static void CheckAndExecuteEventsOnTrigger(Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData> eventsToTrigger,
        eWardenObjectiveEventTrigger trigger, bool ignoreTrigger, float currentDuration, Il2CppStructArray<eWardenObjectiveEventType> onlyTypes)
    {
        if (eventsToTrigger == null) return;
        foreach (var e in eventsToTrigger.ToArray())
        {
            if (e == null || (!ignoreTrigger && e.Trigger != trigger)) continue;
            if (onlyTypes != null && onlyTypes.Length > 0 && !onlyTypes.Contains(e.Type)) continue;
            float wait = e.Delay - currentDuration;
            if (wait <= 0f) ExecuteEvent(e);
            else Runner.StartCoroutine(ExecuteLater(e, wait));
        }
    }

    private static WardenObjectiveManager Runner
    {
        get
        {
            if (Current == null) Current = new GameObject("WardenObjectiveManager").AddComponent<WardenObjectiveManager>();
            return Current;
        }
    }

    private static IEnumerator ExecuteLater(WardenObjectiveEventData e, float wait)
    {
        yield return new WaitForSeconds(wait);
        ExecuteEvent(e);
    }

    private static void ExecuteEvent(WardenObjectiveEventData e)
    {
        if (ExtraObjectiveSetupEvents.TryExecute(e)) return;
        var intel = e.WardenIntel;
        if (intel != null && (intel.Id != 0 || !string.IsNullOrEmpty(intel.UntranslatedText))) DisplayWardenIntel(e.Layer, intel);
    }

    /// <summary>Shows the text on the HUD's warden intel line; false when there is no HUD.</summary>
    public static bool DisplayWardenIntel(LG_LayerType layer, LocalizedText text)
    {
        var hud = GuiManager.PlayerLayer != null ? GuiManager.PlayerLayer.m_wardenIntel : null;
        if (hud == null || text == null) return false;
        hud.ShowSubObjectiveMessage("", text.ToString(), false, 200f, 8f, null);
        return true;
    }

    /// <summary>The expedition fails when players are in the level and none of them is alive.</summary>
    public static bool CheckExpeditionFailed()
    {
        var players = Player.PlayerManager.PlayerAgentsInLevel;
        if (players == null || players.Count == 0) return false;
        foreach (var p in players) if (p != null && p.Alive) return false;
        return true;
    }

    /// <summary>ExtraObjectiveSetup references this assembly, so its event manager is reached by name, the way its
    /// Harmony patch hooks this method in the game.</summary>
    private static class ExtraObjectiveSetupEvents
    {
        private static bool s_resolved;
        private static PropertyInfo s_current;
        private static MethodInfo s_has, s_execute;

        public static bool TryExecute(WardenObjectiveEventData e)
        {
            if (!s_resolved)
            {
                s_resolved = true;
                var t = Type.GetType("ExtraObjectiveSetup.ExtendedWardenEvents.EOSWardenEventManager, ExtraObjectiveSetup");
                s_current = t?.GetProperty("Current", BindingFlags.Public | BindingFlags.Static);
                s_has = t?.GetMethod("HasEventDefinition", new[] { typeof(uint) });
                s_execute = t?.GetMethod("ExecuteEvent", new[] { typeof(WardenObjectiveEventData) });
            }
            var mgr = s_current?.GetValue(null);
            if (mgr == null || s_has == null || s_execute == null) return false;
            if (!(bool)s_has.Invoke(mgr, new object[] { (uint)e.Type })) return false;
            s_execute.Invoke(mgr, new object[] { e });
            return true;
        }
    }
}

/// <summary>The active rundown and expedition, set by the host or a test.</summary>
public partial class RundownManager : Il2CppSystem.Object
{
    public static ExpeditionInTierData ActiveExpedition { get; set; }
    public static ExpeditionBalanceDataBlock ActiveExpeditionBalanceData { get; set; }
    public static string ActiveRundownKey { get; set; } = "";
    public static pActiveExpedition ActiveExpeditionData { get; set; }
    public static pActiveExpedition GetActiveExpeditionData() => ActiveExpeditionData;
}

/// <summary>The networked description of the running expedition.</summary>
public partial struct pActiveExpedition
{
    public int sessionSeed;
}

/// <summary>Counts how often the team went back to a checkpoint; set by the host or a test.</summary>
public partial class CheckpointManager : Il2CppSystem.Object
{
    public static int CheckpointUsage { get; set; }
}

public partial class GameStateManager : Il2CppSystem.Object
{
    public static eGameStateName CurrentStateName { get; set; }
}

public enum eGameStateName : byte { None = 0, Generating = 1, ReadyToStopElevatorRide = 2, InLevel = 3 }

/// <summary>The level's world event objects and the world event conditions.</summary>
public partial class WorldEventManager : MonoBehaviour
{
    public WorldEventManager(IntPtr p) : base(p) { }
    public static WorldEventManager Current { get; set; }
    public Il2CppSystem.Collections.Generic.List<LG_WorldEventObject> m_worldEventObjects = new();
    private static readonly bool[] s_conditions = new bool[pWorldEventManagerState.WORLD_EVENT_CONDITION_COUNT];

    /// <summary>Fills result with the world event objects whose object name is filter; returns how many match.</summary>
    public static int GetWorldEventObjectsNonAlloc(string filter, Il2CppReferenceArray<LG_WorldEventObject> result)
    {
        int n = 0;
        if (Current == null || Current.m_worldEventObjects == null) return 0;
        foreach (var o in Current.m_worldEventObjects)
        {
            if (o == null || o.gameObject.name != filter) continue;
            if (result != null && n < result.Length) result[n] = o;
            n++;
        }
        return n;
    }

    public static bool GetCondition(int index) => s_conditions[index];
    public static void SetCondition(int index, bool value) => s_conditions[index] = value;
}

public partial struct pWorldEventManagerState
{
    public const int WORLD_EVENT_CONDITION_COUNT = 128;
}

/// <summary>The drop of the elevator into the level.</summary>
public partial class ElevatorRide : MonoBehaviour
{
    public ElevatorRide(IntPtr p) : base(p) { }
    public static ElevatorRide Current { get; set; }
    public ElevatorCage m_elevatorCage;
    public Transform m_elevatorCageEndRef;

    /// <summary>The last stage of the ride: the players step out into the level.</summary>
    public static void ElevatorEnd() => GameStateManager.CurrentStateName = eGameStateName.InLevel;
}

public partial class ElevatorCage : MonoBehaviour { public ElevatorCage(IntPtr p) : base(p) { } }

/// <summary>Where the elevator lands in the level.</summary>
public partial class ElevatorShaftLanding : MonoBehaviour
{
    public ElevatorShaftLanding(IntPtr p) : base(p) { }
    public static ElevatorShaftLanding Current { get; set; }
    public Transform m_cargoCageAlign;
}

/// <summary>Il2Cpp interface of items the objectives track (carried items and the like); a component base here so
/// that TryCast from an item component to it works when the item type derives from it.</summary>
public partial class iWardenObjectiveItem : MonoBehaviour
{
    public iWardenObjectiveItem(IntPtr p) : base(p) { }
    public string PublicName { get; set; } = "";
}
