/*
 * When the local player's held item changes during a level, checks on up to three ticks whether
 * that item's GameObject belongs to an EOSExt.EMP gun-sight handler or the bio-tracker handler,
 * and forces that handler to On or Off to match the persistent EMPs that affect it. The EMP types
 * and members are looked up through reflection once, on the first tick that needs them, and kept
 * in static fields. If a required member is missing or a call throws, syncing stays off until
 * Clear resets the cache. EmpSightSyncTicker drives Tick from LateUpdate.
 */
using System;
using System.Collections;
using System.Reflection;
using Agents;
using Player;
using UnityEngine;

namespace WorldEventAnimControl
{
    /// <summary>
    /// Right after a gun sight or bio tracker is wielded, brings its EOSExt.EMP handler into the state that matches
    /// the active EMPs around the player. The EOSExt.EMP types are found only through reflection; without that mod
    /// nothing happens.
    /// </summary>
    internal static class EmpSightSync
    {
        /// <summary>
        /// Tick checks this first, so false stops all work, including the resets when outside a
        /// level.
        /// </summary>
        internal static bool Enabled = true;

        // ── 타입/멤버 캐시 (처음 Tick에서 한 번만) ───────────────────────────
        private static bool s_resolved;
        /// <summary>
        /// True only when every member in Resolve's final check was found; s_resolved only records
        /// that Resolve has run, whatever the result.
        /// </summary>
        private static bool s_ok;
        private static PropertyInfo s_sightInstances;      // EMPGunSightHandler.Instances (static)
        private static PropertyInfo s_trackerInstance;     // EMPBioTrackerHandler.Instance
        private static PropertyInfo s_goProp;              // EMPHandler.go
        private static PropertyInfo s_stateProp;           // EMPHandler.State
        private static PropertyInfo s_mgrCurrent;          // EMPManager.Current (static)
        private static PropertyInfo s_pEmps;               // EMPManager.pEMPs
        private static PropertyInfo s_pState;              // pEMP.State
        private static PropertyInfo s_pItems;              // pEMP.ItemToDisable
        private static PropertyInfo s_itGunSight, s_itBioTracker;
        private static MethodInfo s_isEmped;               // EMPHandler.IsEMPed
        private static MethodInfo s_forceState;            // EMPHandler.ForceState(Enum)
        private static MethodInfo s_addAffected;           // EMPHandler.AddAffectedBy(EMPShock)
        private static MethodInfo s_inRange;               // EMPShock.InRange(Vector3)
        private static Type s_sightType, s_trackerType;
        private static object s_on, s_off;                 // State.On / State.Off
        /// <summary>
        /// Set to 3 when the held item changes. Cleared once a handler is matched, outside a level,
        /// or when sync is turned off.
        /// </summary>
        private static int s_pending;                      // 남은 확인 프레임 수
        /// <summary>
        /// Caps the DevTools log lines written by Fix at 12 until Clear.
        /// </summary>
        private static int s_logs;                         // 로그 상한
        /// <summary>
        /// Native pointer of the held item, or Zero when nothing is held or the player is outside a
        /// level. Tick compares it to detect a change of item.
        /// </summary>
        private static IntPtr s_lastItem = IntPtr.Zero;    // 마지막으로 본 손에 든 아이템

        /// <summary>
        /// Resetting s_resolved makes the next tick that needs reflection run Resolve again, so a
        /// failed setup or a sync turned off by an error gets retried.
        /// </summary>
        public static void Clear()
        {
            s_lastItem = IntPtr.Zero; s_pending = 0; s_logs = 0;
            s_resolved = false; s_ok = false;
        }

        /// <summary>
        /// Returns the first match across all loaded assemblies, or null. An exception from one
        /// assembly is swallowed so the search continues.
        /// </summary>
        private static Type Find(string name)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                try { t = a.GetType(name, false); } catch { }
                if (t != null) return t;
            }
            return null;
        }

        private static void Resolve()
        {
            // Set before anything can fail, so a missing mod or an exception does not make Resolve
            // run again on every tick.
            s_resolved = true;
            try
            {
                var handlerType = Find("EOSExt.EMP.Impl.EMPHandler");
                s_sightType = Find("EOSExt.EMP.Impl.Handlers.EMPGunSightHandler");
                s_trackerType = Find("EOSExt.EMP.Impl.Handlers.EMPBioTrackerHandler");
                var managerType = Find("EOSExt.EMP.EMPManager");
                var shockType = Find("EOSExt.EMP.Impl.EMPShock");

                // The tracker type is optional here. Without it, only the bio-tracker path is
                // skipped.
                if (handlerType == null || s_sightType == null || managerType == null || shockType == null)
                {
                    EntryPoint.L.LogInfo("EMPSYNC EOSExt.EMP not loaded - nothing to do");
                    return;
                }

                s_sightInstances = s_sightType.GetProperty("Instances", BindingFlags.Public | BindingFlags.Static);
                s_trackerInstance = s_trackerType?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                s_goProp = handlerType.GetProperty("go", BindingFlags.Public | BindingFlags.Instance);
                s_stateProp = handlerType.GetProperty("State", BindingFlags.Public | BindingFlags.Instance);
                s_isEmped = handlerType.GetMethod("IsEMPed", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                s_addAffected = handlerType.GetMethod("AddAffectedBy", BindingFlags.Public | BindingFlags.Instance, null, new[] { shockType }, null);

                var stateType = s_stateProp?.PropertyType;
                // On, Off and ForceState are resolved only when State is an enum. Otherwise
                // s_forceState stays null and s_ok ends up false.
                if (stateType != null && stateType.IsEnum)
                {
                    s_on = Enum.Parse(stateType, "On");
                    s_off = Enum.Parse(stateType, "Off");
                    s_forceState = handlerType.GetMethod("ForceState", BindingFlags.Public | BindingFlags.Instance, null, new[] { stateType }, null);
                }

                s_mgrCurrent = managerType.GetProperty("Current", BindingFlags.Public | BindingFlags.Static);
                s_pEmps = managerType.GetProperty("pEMPs", BindingFlags.Public | BindingFlags.Instance);

                var pempType = Find("EOSExt.EMP.Impl.PersistentEMP.pEMP");
                s_pState = pempType?.GetProperty("State", BindingFlags.Public | BindingFlags.Instance);
                s_pItems = pempType?.GetProperty("ItemToDisable", BindingFlags.Public | BindingFlags.Instance);
                // GunSight and BioTracker are read from whatever type ItemToDisable declares, not
                // from a type looked up by name.
                s_itGunSight = s_pItems?.PropertyType.GetProperty("GunSight", BindingFlags.Public | BindingFlags.Instance);
                s_itBioTracker = s_pItems?.PropertyType.GetProperty("BioTracker", BindingFlags.Public | BindingFlags.Instance);
                s_inRange = shockType.GetMethod("InRange", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(Vector3) }, null);

                // s_trackerInstance and s_itBioTracker are not required. Tick reads the tracker
                // through ?. and Fix skips a null flag property.
                s_ok = s_sightInstances != null && s_goProp != null && s_stateProp != null && s_isEmped != null
                    && s_forceState != null && s_addAffected != null
                    && s_mgrCurrent != null && s_pEmps != null && s_pState != null && s_pItems != null
                    && s_itGunSight != null && s_inRange != null;
                if (!s_ok) EntryPoint.L.LogWarning("EMPSYNC EOSExt.EMP found but its members did not match (other version?) - sync on wield is off");
            }
            catch (Exception ex) { s_ok = false; EntryPoint.L.LogWarning("EMPSYNC setup: " + ex.Message); }
        }

        /// <summary>핸들러 상태를 현재 EMP에 맞춤 — 상태를 바꿨으면 true.</summary>
        private static bool Fix(object h, bool tracker, Vector3 myPos, string itemName)
        {
            // Starts from the handler's own EMP state. The loop below can only turn it true, never
            // false.
            bool emped = (bool)s_isEmped.Invoke(h, null);

            // 켜져 있는 지속 EMP 중 이 종류의 아이템을 끄고 범위 안에 있는 것은 영향 목록에 넣음.
            var mgr = s_mgrCurrent.GetValue(null);
            if (mgr != null && s_pEmps.GetValue(mgr) is IEnumerable emps)
            {
                foreach (var emp in emps)
                {
                    if (emp == null) continue;
                    // The state is compared by its string form, so only values whose name is
                    // exactly ENABLED count.
                    if (s_pState.GetValue(emp)?.ToString() != "ENABLED") continue;
                    var items = s_pItems.GetValue(emp);
                    if (items == null) continue;
                    var ito = tracker ? s_itBioTracker : s_itGunSight;
                    if (ito == null || !(bool)ito.GetValue(items)) continue;
                    if (!(bool)s_inRange.Invoke(emp, new object[] { myPos })) continue;
                    // Every EMP that matches is added to the handler, not just the first one.
                    s_addAffected.Invoke(h, new[] { emp });
                    emped = true;
                }
            }

            var state = s_stateProp.GetValue(h);
            // Example: an enabled EMP in range disables gun sights, so emped is true and want is
            // Off. A handler currently On is forced to Off, and Fix returns true.
            var want = emped ? s_off : s_on;   // IsEMPed → Off
            // A handler already in the wanted state is left alone, so repeated ticks do not call
            // ForceState again.
            if (Equals(state, want)) return false;
            s_forceState.Invoke(h, new[] { want });

            if (EntryPoint.DevTools && s_logs < 12)
            {
                s_logs++;
                EntryPoint.L.LogInfo($"EMPSYNC '{itemName}' drawn in state {state} while EMP {(emped ? "active" : "not active")} -> {want} at once");
            }
            return true;
        }

        internal static void Tick()
        {
            if (!Enabled) return;
            try
            {
                var curState = GameStateManager.CurrentStateName;

                // Resetting s_lastItem means the first item held after re-entering a level counts
                // as a change, even if it is the same item.
                if (curState != eGameStateName.InLevel)
                {
                    s_lastItem = IntPtr.Zero;
                    s_pending = 0;
                    return;
                }

                var p = PlayerManager.GetLocalPlayerAgent();
                if (p == null) return;
                var inv = p.Inventory;
                if (inv == null) return;

                var wield = inv.WieldedItem;
                // Items are identified by their native pointer. Holding nothing gives Zero.
                IntPtr curPtr = (wield != null) ? ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)wield).Pointer : IntPtr.Zero;
                // Example: switching from a rifle to the tracker sets s_pending to 3, so the check
                // runs on this tick and on up to two more.
                if (curPtr != s_lastItem) { s_lastItem = curPtr; s_pending = 3; }

                // Putting the item away still records the change, but the tick returns here with
                // nothing to check.
                if (s_pending <= 0 || wield == null) return;
                s_pending--;
                if (!s_resolved) Resolve();
                // If setup failed, the pending count is dropped. Each later item change sets it
                // again and returns here.
                if (!s_ok) { s_pending = 0; return; }

                // A handler matches when its go pointer equals this pointer, the GameObject of the
                // held item.
                var g = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)wield.gameObject).Pointer;
                int touched = 0;
                if (s_sightInstances.GetValue(null) is IEnumerable sights)
                {
                    foreach (var h in sights)
                    {
                        if (h == null) continue;
                        var go = s_goProp.GetValue(h) as GameObject;
                        if (go == null || ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)go).Pointer != g) continue;
                        touched++;
                        // Fix's result is ignored. A match counts as touched even when no state
                        // change was needed.
                        Fix(h, false, p.Position, wield.name);
                    }
                }
                var th = s_trackerInstance?.GetValue(null);
                if (th != null)
                {
                    var go = s_goProp.GetValue(th) as GameObject;
                    if (go != null && ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)go).Pointer == g) { touched++; Fix(th, true, p.Position, wield.name); }
                }
                // With no match, the check repeats on the following ticks until s_pending reaches
                // zero.
                if (touched > 0) s_pending = 0;
            }
            catch (Exception ex)
            {
                // Any error turns sync off until Clear. Setting s_resolved keeps Resolve from
                // running again. InnerException is logged because reflection's Invoke wraps
                // exceptions from the target method.
                s_ok = false; s_resolved = true; s_pending = 0;
                EntryPoint.L.LogWarning("EMPSYNC off after an error: " + (ex.InnerException?.Message ?? ex.Message));
            }
        }
    }

    /// <summary>LateUpdate마다 EmpSightSync.Tick을 부르는 구성 요소.</summary>
    internal class EmpSightSyncTicker : MonoBehaviour
    {
        /// <summary>
        /// Il2Cpp-injected MonoBehaviour types need this IntPtr constructor.
        /// </summary>
        public EmpSightSyncTicker(IntPtr ptr) : base(ptr) { }
        /// <summary>
        /// Runs Tick once per frame while the component is active.
        /// </summary>
        private void LateUpdate() => EmpSightSync.Tick();
    }
}
