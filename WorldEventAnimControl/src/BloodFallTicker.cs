/*
 * Each Unity frame, Update marks a profiler frame, then times three tick calls, run in a fixed
 * order, as one combined entry.
 */
using System;
using UnityEngine;
using WorldEventAnimControl;

namespace WorldEventAnimControl;

internal class BloodFallTicker : MonoBehaviour
{
    public BloodFallTicker(IntPtr ptr) : base(ptr) { }

    void Update()
    {
        Prof.Frame();
        long t = Prof.Now();
        CustomTileMats.TickFall();
        CamProbe.Tick();
        TornDoorFix.Tick();
        // This one timing covers TickFall, CamProbe and TornDoorFix.
        Prof.Add("TileMats", t);
    }
}
