/*
 * Freezes and restarts animations on world event objects picked by a filter, resetting frozen
 * animators to a snapshot taken earlier. CaptureAll walks every world event object's animation
 * triggers, their sequencers and any nested child sequencers, and records the local position,
 * rotation and scale of each transform under each animator. Start and Stop go through Apply, which
 * finds the matching objects and walks the same trigger-to-sequencer chain. Stop restores a pose
 * only if CaptureAll has already run; otherwise it freezes the animator where it is. Clear
 * discards the snapshots.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using UnityEngine;

namespace WorldEventAnimControl;

internal static class AnimationControl
{
    /// <summary>
    /// Size of the lookup buffer; matches beyond the first 64 are ignored.
    /// </summary>
    private const int MAX_RESULTS = 64;
    /// <summary>
    /// Depth starts at 0, so at most nine levels of nested sequencers are visited; this also ends
    /// recursion when sequencers refer back to one another.
    /// </summary>
    private const int MAX_DEPTH = 8;

    /// <summary>
    /// Snapshots are keyed by the animator's native pointer, so one animator reached through
    /// several sequencers maps to a single entry.
    /// </summary>
    private static readonly Dictionary<IntPtr, List<Pose>> s_poses = new();

    private struct Pose
    {
        public Transform T;
        public Vector3 Pos;
        public Quaternion Rot;
        public Vector3 Scale;
    }

    public static void Stop(WardenObjectiveEventData e) => Apply(e, stop: true);
    public static void Start(WardenObjectiveEventData e) => Apply(e, stop: false);

    // Snapshot the transform state of every animated object under each world event object.
    public static void CaptureAll()
    {
        // Emptying first makes a new capture replace old snapshots instead of keeping entries from
        // earlier objects.
        s_poses.Clear();

        WorldEventManager mgr = WorldEventManager.Current;
        if (mgr == null || mgr.m_worldEventObjects == null)
            return;

        int captured = 0;
        foreach (LG_WorldEventObject o in mgr.m_worldEventObjects)
        {
            if (o == null)
                continue;

            foreach (LG_WorldEventAnimationTrigger trigger in o.GetComponentsInChildren<LG_WorldEventAnimationTrigger>(true))
            {
                foreach (LG_AnimationSequencer seq in Sequencers(trigger))
                    captured += Capture(seq, 0);
            }
        }

        EntryPoint.L.LogDebug($"Captured initial pose of {captured} animator(s)");
    }

    public static void Clear() => s_poses.Clear();

    private static void Apply(WardenObjectiveEventData e, bool stop)
    {
        string filter = e.WorldEventObjectFilter;
        if (string.IsNullOrEmpty(filter))
        {
            EntryPoint.L.LogWarning($"{(stop ? "Stop" : "Start")}WorldEventAnimation: WorldEventObjectFilter is empty");
            return;
        }

        Il2CppReferenceArray<LG_WorldEventObject> buffer = new(MAX_RESULTS);
        int count = WorldEventManager.GetWorldEventObjectsNonAlloc(filter, buffer);

        int objects = 0, animators = 0;
        // The returned count may exceed the buffer length, so both bounds are checked before
        // indexing.
        for (int i = 0; i < count && i < MAX_RESULTS; i++)
        {
            LG_WorldEventObject obj = buffer[i];
            if (obj == null)
                continue;
            objects++;

            foreach (LG_WorldEventAnimationTrigger trigger in obj.GetComponentsInChildren<LG_WorldEventAnimationTrigger>(true))
            {
                foreach (LG_AnimationSequencer seq in Sequencers(trigger))
                    animators += stop ? StopSequencer(seq, 0) : StartSequencer(seq);
            }
        }

        EntryPoint.L.LogDebug($"{(stop ? "Stop" : "Start")}WorldEventAnimation '{filter}': {objects} object(s), {animators} animator(s)");
    }

    private static int Capture(LG_AnimationSequencer seq, int depth)
    {
        if (seq == null || depth > MAX_DEPTH)
            return 0;

        int captured = 0;
        // Children are captured before their parent. Because an animator that is already stored is
        // skipped, the first snapshot taken for it is kept.
        foreach (LG_AnimationSequencer child in ChildSequencers(seq))
            captured += Capture(child, depth + 1);

        Animator animator = seq.m_animator;
        if (animator == null || s_poses.ContainsKey(animator.Pointer))
            return captured;

        List<Pose> poses = new();
        // The list includes the animator's own transform and all inactive descendants.
        foreach (Transform t in animator.GetComponentsInChildren<Transform>(true))
            poses.Add(new Pose { T = t, Pos = t.localPosition, Rot = t.localRotation, Scale = t.localScale });

        s_poses[animator.Pointer] = poses;
        return captured + 1;
    }

    // Returns 1 if this sequencer's animator was stopped, 0 otherwise.
    private static int StopSequencer(LG_AnimationSequencer seq, int depth)
    {
        if (seq == null || depth > MAX_DEPTH)
            return 0;

        // The parent sequence is stopped before its children are visited.
        seq.StopSequence();

        int stopped = 0;
        foreach (LG_AnimationSequencer child in ChildSequencers(seq))
            stopped += StopSequencer(child, depth + 1);

        // Reset to the captured pose, then freeze the animator
        Animator animator = seq.m_animator;
        if (animator == null)
            return stopped;

        // The animator is enabled so Rebind and a zero-length Update can reset its bound state
        // before the saved values are written over it.
        animator.enabled = true;
        animator.Rebind();
        animator.Update(0f);

        if (s_poses.TryGetValue(animator.Pointer, out List<Pose> poses))
        {
            foreach (Pose pose in poses)
            {
                // Transforms destroyed since the capture are skipped.
                if (pose.T == null)
                    continue;
                pose.T.localPosition = pose.Pos;
                pose.T.localRotation = pose.Rot;
                pose.T.localScale = pose.Scale;
            }
        }
        else
            EntryPoint.L.LogWarning($"No captured pose for animator '{animator.name}', stopping in place");

        // Leaving the animator disabled stops it from moving the restored transforms again. The
        // return value counts this animator plus every child animator that was stopped.
        animator.enabled = false;
        return stopped + 1;
    }

    // Returns the number of animators enabled for this sequencer chain.
    private static int StartSequencer(LG_AnimationSequencer seq)
    {
        if (seq == null)
            return 0;

        // Enable the full chain of animators before starting the sequence.
        int started = EnableAnimators(seq, 0);
        // The whole chain is enabled first because Stop leaves each animator disabled, and child
        // sequences could not play otherwise.
        seq.StartSequence();
        return started;
    }

    private static int EnableAnimators(LG_AnimationSequencer seq, int depth)
    {
        if (seq == null || depth > MAX_DEPTH)
            return 0;

        int count = 0;
        foreach (LG_AnimationSequencer child in ChildSequencers(seq))
            count += EnableAnimators(child, depth + 1);

        if (seq.m_animator != null)
        {
            seq.m_animator.enabled = true;
            count++;
        }

        return count;
    }

    private static IEnumerable<LG_AnimationSequencer> Sequencers(LG_WorldEventAnimationTrigger trigger)
    {
        Il2CppReferenceArray<LG_AnimationSequencer> sequencers = trigger.m_animationsOnTrigger;
        if (sequencers == null)
            yield break;
        foreach (LG_AnimationSequencer seq in sequencers)
        {
            if (seq != null)
                yield return seq;
        }
    }

    // Sequencers referenced by this sequencer's entries, excluding itself
    private static IEnumerable<LG_AnimationSequencer> ChildSequencers(LG_AnimationSequencer seq)
    {
        // Each entry of the sequence may point to another sequencer, and these entries form the
        // nesting that the recursive walks follow.
        Il2CppReferenceArray<LG_AnimationSequencerData> entries = seq.m_sequence;
        if (entries == null)
            yield break;
        foreach (LG_AnimationSequencerData entry in entries)
        {
            // Null entries and entries without a sequence produce no child.
            LG_AnimationSequencer child = entry?.AnimationSequence;
            // A sequencer that lists itself is dropped here, so it does not recurse into itself.
            if (child != null && child.Pointer != seq.Pointer)
                yield return child;
        }
    }
}
