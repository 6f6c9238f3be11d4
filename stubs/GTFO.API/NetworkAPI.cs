// Stand-in for GTFO.API.NetworkAPI: named events with struct payloads. The session has no other machine, so a sent event reaches no one.
using SNetwork;

namespace GTFO.API
{
    public static partial class NetworkAPI
    {
        private static readonly Dictionary<string, Delegate> s_events = new();

        public static bool IsEventRegistered(string eventName) => s_events.ContainsKey(eventName);

        public static void RegisterEvent<T>(string eventName, Action<ulong, T> onReceive) where T : struct
        {
            if (s_events.ContainsKey(eventName)) throw new ArgumentException($"An event with the name {eventName} has already been registered.", nameof(eventName));
            s_events[eventName] = onReceive;
        }

        /// <summary>Sends to the other players in the room; as the real API, never to the sender itself.</summary>
        public static void InvokeEvent<T>(string eventName, T payload, SNet_ChannelType channelType = SNet_ChannelType.GameOrderCritical) where T : struct
        {
            if (!s_events.ContainsKey(eventName)) throw new ArgumentException($"An event with the name {eventName} has not been registered.", nameof(eventName));
        }
    }
}
