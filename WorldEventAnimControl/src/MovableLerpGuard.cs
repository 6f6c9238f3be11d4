using HarmonyLib;

namespace WorldEventAnimControl
{
    /// <summary>
    /// CP_BasicMovable with movement type Lerp: a LerpAmount outside [0, amount + 1), or NaN / infinite,
    /// makes UpdateMovementRoutine read past ScanPositions, throw and leave the movable stopped. Before the
    /// routine runs, such a value is set to its fractional part (0 when negative or not finite), so it
    /// keeps moving.
    /// </summary>
    [HarmonyPatch]
    internal static class MovableLerpGuard
    {
        internal static bool Enabled = true;
        private static int s_logged;

        public static void Clear() { s_logged = 0; }

        [HarmonyPatch(typeof(ChainedPuzzles.CP_BasicMovable), nameof(ChainedPuzzles.CP_BasicMovable.UpdateMovementRoutine))]
        [HarmonyPrefix]
        private static void Pre(ChainedPuzzles.CP_BasicMovable __instance)
        {
            if (!Enabled || __instance == null) return;
            try
            {
                if (__instance.m_typeOfMovement != ChainedPuzzles.MovementType.Lerp) return;
                var pts = __instance.ScanPositions;
                if (pts == null) return;
                int count = pts.Count;
                int amt = __instance.m_amountOfPositions;
                // Acts only when amt + 1 ≤ count, where [0, amt + 1) is a valid range. For
                // example, with 4 points and amt 3 it is [0, 4).
                if (amt < 1 || amt > count - 1) return;
                float lerp = __instance.LerpAmount;
                bool sane = !float.IsNaN(lerp) && !float.IsInfinity(lerp);
                if (sane && lerp >= 0f && lerp < amt + 1f) return; // normal operation, untouched
                // anything outside [0, amount+1) makes the routine read past the array - NaN fails every
                // comparison too, so it is caught here as well. Keep only the fractional part (0 for
                // negative or non-finite values).
                float fixedLerp = sane && lerp > 0f ? lerp - UnityEngine.Mathf.Floor(lerp) : 0f;
                __instance.LerpAmount = fixedLerp;
                // Only the first 10 corrections are logged; Clear resets the count.
                if (s_logged < 10)
                {
                    s_logged++;
                    var p = __instance.transform.position;
                    EntryPoint.L.LogWarning($"MOVEGUARD '{__instance.gameObject.name}' ({p.x:F1},{p.y:F1},{p.z:F1}): lerp {lerp:F2} past the {count} points (amount {amt}) - set to {fixedLerp:F2} so it keeps moving (vanilla would throw and stop it for good)");
                }
            }
            catch (System.Exception e) { EntryPoint.L.LogWarning($"MOVEGUARD check failed: {e.Message}"); }
        }
    }
}
