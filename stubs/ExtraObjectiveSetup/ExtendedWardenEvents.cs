// Stand-in for ExtraObjectiveSetup.ExtendedWardenEvents: custom warden event types and their handlers.
using ExtraObjectiveSetup.Utils;
using GameData;

namespace ExtraObjectiveSetup.ExtendedWardenEvents
{
    public sealed partial class EOSWardenEventManager
    {
        public static EOSWardenEventManager Current { get; set; } = new();

        private readonly Dictionary<uint, (string Name, Action<WardenObjectiveEventData> Handler)> m_definitions = new();

        /// <summary>Keeps the handler for the event type id; an id already taken (also by a vanilla event type) is refused.</summary>
        public bool AddEventDefinition(string eventName, uint eventID, Action<WardenObjectiveEventData> definition)
        {
            if (m_definitions.ContainsKey(eventID) || Enum.IsDefined(typeof(eWardenObjectiveEventType), (int)eventID))
            {
                EOSLogger.Error($"AddEventDefinition: duplicate event ID {eventID}, event '{eventName}' not added");
                return false;
            }
            m_definitions[eventID] = (eventName, definition);
            EOSLogger.Debug($"EOSWardenEventManager: added event with ID {eventID}, name {eventName}");
            return true;
        }

        public bool HasEventDefinition(uint eventID) => m_definitions.ContainsKey(eventID);

        /// <summary>Runs the handler registered for the event's type; false if none is. A failing handler is logged.</summary>
        public bool ExecuteEvent(WardenObjectiveEventData e)
        {
            if (e == null || !m_definitions.TryGetValue((uint)e.Type, out var def)) return false;
            try { def.Handler(e); }
            catch (Exception ex) { EOSLogger.Error($"Event '{def.Name}' ({(uint)e.Type}) failed: {ex}"); }
            return true;
        }
    }
}
