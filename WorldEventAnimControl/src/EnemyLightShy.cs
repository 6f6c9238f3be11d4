/*
 * Tracks enemies that match a light-shy rule and, every frame, tests whether the local player's
 * flashlight beam reaches each one. Every machine sends beam changes for its own player to the
 * host as pLit packets. The host keeps a per-player-slot expiry time for each creature and freezes
 * the creature while any slot is still running. The host then applies the freeze or thaw and
 * broadcasts a pState packet, which clients apply only when it comes from the master. Register
 * must run before packets can flow, Tick runs every frame, and LateTick runs after animation so
 * its head aim overrides the animated pose.
 */
using System;
using System.Collections.Generic;
using Enemies;
using GTFO.API;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;
using UnityEngine.AI;

namespace WorldEventAnimControl;

// Creatures that shut down when a flashlight is shined on them. Each machine checks its local
// player's light and reports it to the host, which decides and tells the others. The creature
// freezes, turns its head toward the light, and starts again when it goes dark.
internal static class EnemyLightShy
{
    /// <summary>
    /// Event names for the two packets; every machine must register and invoke with the same
    /// strings, or the packets are never delivered.
    /// </summary>
    private const string NET_LIT = "Warren.LightShyLit.v1";
    private const string NET_STATE = "Warren.LightShyState.v1";

    private static readonly List<T> s_list = new();
    /// <summary>
    /// Set only after both registrations succeed, so a failed Register can be retried by a later
    /// call.
    /// </summary>
    private static bool s_reg;

    /// <summary>
    /// Per-creature record shared by Tick, LateTick, Apply and the packet handlers.
    /// </summary>
    private class T
    {
        public EnemyAgent E;
        public CreatureShared.ShyRule R;
        public NavMeshAgent Nav;
        public bool Frozen;
        public bool LocalLit;
        /// <summary>
        /// Earliest time the next repeat report may be sent while the beam stays on.
        /// </summary>
        public float NextSend;
        public float FrozenAt;
        /// <summary>
        /// Last beam origin known for this creature; LateTick turns the head toward it.
        /// </summary>
        public Vector3 LightPos;
        public Transform Head, Chest, Hips;
        /// <summary>
        /// Head-local direction that matched the body's forward at spawn; LateTick turns it back
        /// into world space to find where the face currently points.
        /// </summary>
        public Vector3 HeadFace;
        /// <summary>
        /// Head-aim blend weight, moved between 0 and the rule's HeadToLight value by LateTick.
        /// </summary>
        public float Look;
        /// <summary>
        /// Limbs, Types and Armor are parallel lists filled on the first Armor call; index i in
        /// each refers to the same limb and holds its original values.
        /// </summary>
        public List<Dam_EnemyDamageLimb> Limbs;
        public List<eLimbDamageType> Types;
        public List<float> Armor;
        /// <summary>
        /// Animator speed saved before freezing, restored on thaw; defaults to 1.
        /// </summary>
        public float PrevSpeed = 1f;
        /// <summary>
        /// Host only: one expiry time per player slot 0-7; the creature stays frozen while any
        /// entry is later than now.
        /// </summary>
        public readonly float[] LitUntil = new float[8];
        public bool PrevTrigger = true;
    }

    /// <summary>
    /// Sent from any machine to the host; On is 1 while the beam hits, and X/Y/Z is the beam origin
    /// (the camera position).
    /// </summary>
    public struct pLit
    {
        public ushort Enemy; // creature
        public byte Slot;    // lit by
        public byte On;
        public float X, Y, Z;
    }

    /// <summary>
    /// Sent from the host to clients with the decided freeze state and the light position to look
    /// at.
    /// </summary>
    public struct pState
    {
        public ushort Enemy;
        public byte Frozen;
        public float X, Y, Z;
    }

    public static void Register()
    {
        if (s_reg)
        {
            return;
        }

        try
        {
            NetworkAPI.RegisterEvent<pLit>(NET_LIT, OnLit);
            NetworkAPI.RegisterEvent<pState>(NET_STATE, OnState);
            s_reg = true;
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogError($"CREATURE light-shy register: {ex.Message}");
        }
    }

    public static void Clear()
    {
        s_list.Clear();
    }

    /// <summary>
    /// Linear search by native pointer; an untracked enemy reports false.
    /// </summary>
    public static bool IsFrozen(EnemyAgent e)
    {
        foreach (T t in s_list)
        {
            if (t.E != null && t.E.Pointer == e.Pointer)
            {
                return t.Frozen;
            }
        }

        return false;
    }

    /// <summary>
    /// Starts tracking a spawned enemy if its data ID appears in a rule; the first matching rule in
    /// config order wins.
    /// </summary>
    public static void OnSpawn(EnemyAgent e)
    {
        CreatureShared.Config cfg = CreatureShared.Cfg;
        if (!cfg.Enabled || cfg.LightShy == null)
        {
            return;
        }

        CreatureShared.ShyRule rule = null;
        foreach (CreatureShared.ShyRule r in cfg.LightShy)
        {
            if (r.EnemyIDs != null && r.EnemyIDs.Contains(e.EnemyDataID))
            {
                rule = r;
                break;
            }
        }

        if (rule == null)
        {
            return;
        }

        // An agent already in the list is not added twice.
        foreach (T t in s_list)
        {
            if (t.E != null && t.E.Pointer == e.Pointer)
            {
                return;
            }
        }

        T tr = new() { E = e, R = rule };
        try
        {
            // If the lookup throws, Nav stays null and is still passed to StopNav and ResumeNav
            // later.
            tr.Nav = e.GetComponentInChildren<NavMeshAgent>(true);
        }
        catch
        {
        }

        // Any bone that is missing stays null; Tick then falls back to a point above the body, and
        // LateTick skips head aiming.
        Dictionary<string, Transform> b = CreatureShared.Bones(e);
        b.TryGetValue("Head", out tr.Head);
        b.TryGetValue("Chest", out tr.Chest);
        b.TryGetValue("Hips", out tr.Hips);
        if (tr.Head != null)
        {
            tr.HeadFace = tr.Head.InverseTransformDirection(e.transform.forward);
        }

        CreatureShared.EnsureStandStill(e);
        s_list.Add(tr);
        CreatureShared.Say(
            $"light-shy {rule.Name} on enemy {e.EnemyDataID} #{e.GlobalID} (beam {rule.ConeDeg} deg, {rule.Range} m, armor x{rule.ArmorWhileLit} while lit)");
    }

    public static void Tick()
    {
        if (s_list.Count == 0)
        {
            return;
        }

        float now = Time.time;
        // Read once so every creature in this pass uses the same host/client role.
        bool master = SNet.IsMaster;
        // The local player's light, if any. A beam from another player reaches the host only
        // through the pLit packet.
        PlayerAgent local = null;
        try
        {
            local = PlayerManager.GetLocalPlayerAgent();
        }
        catch
        {
        }

        bool haveLight = false;
        // Defaults are sent in the packet when there is no light; HostLit ignores the position
        // whenever On is 0.
        Vector3 origin = Vector3.zero, fwd = Vector3.forward;
        try
        {
            if (local != null && local.Alive && local.Inventory != null && local.Inventory.WantsFlashlightEnabled
                && local.FPSCamera != null)
            {
                haveLight = true;
                origin = local.FPSCamera.transform.position;
                fwd = local.FPSCamera.transform.forward;
            }
        }
        catch
        {
        }

        // Iterates backward so RemoveAt does not skip the next record.
        for (int i = s_list.Count - 1; i >= 0; i--)
        {
            T t = s_list[i];
            if (t.E == null)
            {
                s_list.RemoveAt(i);
                continue;
            }

            bool alive = false;
            try
            {
                alive = t.E.Alive;
            }
            catch
            {
            }

            // A dead creature that is still frozen is thawed locally, restoring its armour,
            // animator and abilities; it stays in the list.
            if (!alive)
            {
                if (t.Frozen)
                {
                    Apply(t, false, t.LightPos);
                }

                continue;
            }

            // Is this creature inside the local player's beam?
            bool lit = false;
            if (haveLight && CreatureShared.Awake(t.E))
            {
                // Tests chest, then head, then hips, and stops at the first point the beam
                // reaches.
                for (int k = 0; k < 3 && !lit; k++)
                {
                    Transform tf = k == 1 ? t.Head : k == 0 ? t.Chest : t.Hips;
                    // Without that bone, the test point is 0.6 m above the agent's position.
                    Vector3 p = tf != null ? tf.position : t.E.Position + Vector3.up * 0.6f;
                    Vector3 to = p - origin;
                    float d = to.magnitude;
                    // Example: with Range 12 and ConeDeg 20, a point 15 m away or 25 degrees off
                    // the camera axis is skipped, as is a point closer than 0.1 m.
                    if (d >= t.R.Range || d < 0.1f || Vector3.Angle(fwd, to) >= t.R.ConeDeg)
                    {
                        continue;
                    }

                    // The line counts as clear when nothing on the explosion-blocker mask lies
                    // between the camera and the point.
                    if (!Physics.Linecast(origin, p, out RaycastHit hit, LayerManager.MASK_EXPLOSION_BLOCKERS))
                    {
                        lit = true;
                    }
                    else if (hit.collider != null && hit.collider.transform.IsChildOf(t.E.transform))
                    {
                        // The creature itself blocks the line - it is still in the beam.
                        lit = true;
                    }
                }
            }

            // Report the local beam to the host when it changes, and repeat while it stays on.
            if (local != null && (lit != t.LocalLit || (lit && now >= t.NextSend)))
            {
                // A change is reported at once; while the beam stays on, the report repeats every
                // 0.2 s. For example, with LitHold 0.5, reports at 0, 0.2 and 0.4 s keep extending
                // the host's expiry, and an Off report clears the slot at once.
                t.LocalLit = lit;
                t.NextSend = now + 0.2f;
                pLit lm = new()
                {
                    Enemy = t.E.GlobalID,
                    Slot = (byte)Mathf.Clamp(local.PlayerSlotIndex, 0, 7), On = (byte)(lit ? 1 : 0),
                    X = origin.x, Y = origin.y, Z = origin.z
                };
                // The host applies its own report directly instead of sending a packet.
                if (master)
                {
                    HostLit(t, lm);
                }
                else
                {
                    try
                    {
                        NetworkAPI.InvokeEvent(NET_LIT, lm, SNet_ChannelType.GameNonCritical);
                    }
                    catch
                    {
                    }
                }
            }

            // Only the host decides: the creature is frozen if any slot's expiry is still ahead of
            // now.
            if (master)
            {
                bool any = false;
                for (int k = 0; k < t.LitUntil.Length; k++)
                {
                    if (t.LitUntil[k] > now)
                    {
                        any = true;
                        break;
                    }
                }

                // A creature that is not awake is never held frozen, even while lit.
                if (!CreatureShared.Awake(t.E))
                {
                    any = false;
                }

                // Applied and broadcast only on a change, so clients receive one packet per
                // transition.
                if (any != t.Frozen)
                {
                    Apply(t, any, t.LightPos);
                    try
                    {
                        NetworkAPI.InvokeEvent(
                            NET_STATE,
                            new pState { Enemy = t.E.GlobalID, Frozen = (byte)(any ? 1 : 0), X = t.LightPos.x, Y = t.LightPos.y, Z = t.LightPos.z },
                            SNet_ChannelType.GameNonCritical);
                    }
                    catch
                    {
                    }
                }
            }

            // Runs on every machine, so clients also keep a frozen creature hibernating with its
            // animation stopped.
            if (t.Frozen)
            {
                // Keep it held: the game may move it out of hibernation while it is frozen.
                try
                {
                    EnemyLocomotion loc = t.E.Locomotion;
                    // KillPlayerAlert is left alone; any other state is forced back to Hibernate.
                    if (loc.CurrentStateEnum != ES_StateEnum.Hibernate && loc.CurrentStateEnum != ES_StateEnum.KillPlayerAlert)
                    {
                        loc.ChangeState(ES_StateEnum.Hibernate);
                        if (master)
                        {
                            CreatureShared.StopNav(t.Nav);
                        }
                    }

                    if (loc.m_animator != null && loc.m_animator.speed != 0f)
                    {
                        loc.m_animator.speed = 0f;
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// A report with On set extends the slot to now plus LitHold and moves LightPos; an Off report
    /// sets the slot to 0, so it expires at once. When several players are lit, the last On report
    /// sets the light position.
    /// </summary>
    private static void HostLit(T t, pLit m)
    {
        int slot = Mathf.Clamp(m.Slot, 0, 7);
        t.LitUntil[slot] = m.On != 0 ? Time.time + t.R.LitHold : 0f;
        if (m.On != 0)
        {
            t.LightPos = new Vector3(m.X, m.Y, m.Z);
        }
    }

    /// <summary>
    /// Stores the light position even when the state is unchanged, so repeated client updates still
    /// move the head target.
    /// </summary>
    private static void Apply(T t, bool frozen, Vector3 lightPos)
    {
        EnemyAgent e = t.E;
        if (e == null)
        {
            return;
        }

        t.LightPos = lightPos;
        if (frozen == t.Frozen)
        {
            return;
        }

        t.Frozen = frozen;
        EnemyLocomotion loc = e.Locomotion;
        Animator an = loc != null ? loc.m_animator : null;
        if (frozen)
        {
            // The charge is aborted before standing still and hibernating, so it cannot keep
            // driving the creature while frozen.
            EnemyCharge.Abort(e, "frozen by a flashlight");
            CreatureShared.EnsureStandStill(e);
            try
            {
                // The current ability flag is saved before disabling it, so a thaw restores the
                // same value.
                t.PrevTrigger = e.Abilities.CanTriggerAbilities;
                e.Abilities.CanTriggerAbilities = false;
            }
            catch
            {
            }

            if (SNet.IsMaster)
            {
                CreatureShared.StopNav(t.Nav);
            }

            try
            {
                loc.ChangeState(ES_StateEnum.Hibernate);
            }
            catch
            {
            }

            try
            {
                if (an != null)
                {
                    // Only speeds above 0.05 are saved, so an animator that is already stopped
                    // does not overwrite the real speed with 0.
                    if (an.speed > 0.05f)
                    {
                        t.PrevSpeed = an.speed;
                    }

                    an.speed = 0f;
                }
            }
            catch
            {
            }

            Armor(t, true);
            t.FrozenAt = Time.time;
            if (t.R.FreezeSound != 0)
            {
                try
                {
                    e.TryPostSound(t.R.FreezeSound);
                }
                catch
                {
                }
            }

            CreatureShared.Say($"#{e.GlobalID} frozen by a flashlight");
        }
        else
        {
            Armor(t, false);
            try
            {
                if (an != null)
                {
                    // Falls back to 1 if no usable speed was saved.
                    an.speed = t.PrevSpeed > 0.05f ? t.PrevSpeed : 1f;
                }
            }
            catch
            {
            }

            try
            {
                e.Abilities.CanTriggerAbilities = t.PrevTrigger;
            }
            catch
            {
            }

            try
            {
                // Returns to PathMove only if the creature is still hibernating and no charge has
                // taken over.
                if (e.Alive && loc.CurrentStateEnum == ES_StateEnum.Hibernate && !EnemyCharge.Busy(e))
                {
                    loc.ChangeState(ES_StateEnum.PathMove);
                }
            }
            catch
            {
            }

            CreatureShared.ResumeNav(t.Nav);

            if (t.R.ThawSound != 0)
            {
                try
                {
                    e.TryPostSound(t.R.ThawSound);
                }
                catch
                {
                }
            }

            CreatureShared.Say($"#{e.GlobalID} moves again (dark) after {Time.time - t.FrozenAt:F1} s");
        }
    }

    // While lit, every limb takes armour damage at the rule's multiplier; weak spots take double.
    private static void Armor(T t, bool on)
    {
        // Caches the original limb types and multipliers once, so every later thaw restores them,
        // not values changed by an earlier freeze.
        try
        {
            if (t.Limbs == null)
            {
                Il2CppReferenceArray<Dam_EnemyDamageLimb> a = t.E.Damage != null ? t.E.Damage.DamageLimbs : null;
                if (a == null)
                {
                    return;
                }

                t.Limbs = new List<Dam_EnemyDamageLimb>();
                t.Types = new List<eLimbDamageType>();
                t.Armor = new List<float>();
                for (int i = 0; i < a.Length; i++)
                {
                    Dam_EnemyDamageLimb l = a[i];
                    if (l == null)
                    {
                        continue;
                    }

                    t.Limbs.Add(l);
                    t.Types.Add(l.m_type);
                    t.Armor.Add(l.m_armorDamageMulti);
                }
            }

            for (int i = 0; i < t.Limbs.Count; i++)
            {
                Dam_EnemyDamageLimb l = t.Limbs[i];
                if (l == null)
                {
                    continue;
                }

                // A multiplier of 0.999 or above counts as no change and restores the originals.
                // With ArmorWhileLit 0.3, every limb becomes Armor at 0.3, and former weak spots
                // get 0.6.
                if (on && t.R.ArmorWhileLit < 0.999f)
                {
                    l.m_type = eLimbDamageType.Armor;
                    l.m_armorDamageMulti = t.R.ArmorWhileLit * (t.Types[i] == eLimbDamageType.Weakspot ? 2f : 1f);
                }
                else
                {
                    l.m_type = t.Types[i];
                    l.m_armorDamageMulti = t.Armor[i];
                }
            }
        }
        catch (Exception ex)
        {
            CreatureShared.Warn("armor: " + ex.Message);
        }
    }

    // Aim the head at the light. LateUpdate so it lands after the animator writes the bones.
    public static void LateTick()
    {
        // Uses this frame's delta so the blend rate is in units per second.
        float dt = Time.deltaTime;
        foreach (T t in s_list)
        {
            if (t.E == null || t.Head == null)
            {
                continue;
            }

            // Blends toward HeadToLight at 1.1 per second while frozen and back to 0 at 3 per
            // second; with HeadToLight 0.8, full aim takes about 0.73 s.
            t.Look = Mathf.MoveTowards(t.Look, t.Frozen ? t.R.HeadToLight : 0f, dt * (t.Frozen ? 1.1f : 3f));
            // Near zero, the animated head pose is left untouched.
            if (t.Look < 0.01f)
            {
                continue;
            }

            try
            {
                Vector3 cur = t.Head.TransformDirection(t.HeadFace);
                Vector3 want = t.LightPos - t.Head.position;
                if (want.sqrMagnitude < 0.01f)
                {
                    continue;
                }

                // Rotation from the current facing to the light, applied only by the Look fraction
                // and layered onto the animated rotation.
                Quaternion to = Quaternion.FromToRotation(cur, want.normalized);
                Quaternion rot = Quaternion.Slerp(Quaternion.identity, to, t.Look) * t.Head.rotation;
                // A confused creature shakes - a little tremor riding on the aim, not constant motion.
                float tremor = t.R.TremorDeg * (Mathf.PerlinNoise(Time.time * 9f, t.E.GlobalID * 0.13f) - 0.5f) * 2f;
                // Perlin output (0 to 1) is mapped to -1 to 1 and scaled by TremorDeg; the
                // GlobalID offset gives each creature its own pattern, applied as a nod around the
                // body's right axis.
                t.Head.rotation = Quaternion.AngleAxis(tremor, t.E.transform.right) * rot;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns the first tracked record with this GlobalID, or null.
    /// </summary>
    private static T Find(ushort id)
    {
        foreach (T t in s_list)
        {
            if (t.E != null && t.E.GlobalID == id)
            {
                return t;
            }
        }

        return null;
    }

    /// <summary>
    /// Only the host uses beam reports; reports for creatures it does not track are ignored.
    /// </summary>
    private static void OnLit(ulong sender, pLit m)
    {
        if (!SNet.IsMaster)
        {
            return;
        }

        T t = Find(m.Enemy);
        if (t != null)
        {
            HostLit(t, m);
        }
    }

    /// <summary>
    /// Clients accept a state only when the sender is the current master; the host ignores these
    /// packets because it already applied the state itself.
    /// </summary>
    private static void OnState(ulong sender, pState m)
    {
        if (SNet.IsMaster)
        {
            return;
        }

        if (!SNet.HasMaster || SNet.Master == null || SNet.Master.Lookup != sender)
        {
            return;
        }

        T t = Find(m.Enemy);
        if (t != null)
        {
            Apply(t, m.Frozen != 0, new Vector3(m.X, m.Y, m.Z));
        }
    }
}
