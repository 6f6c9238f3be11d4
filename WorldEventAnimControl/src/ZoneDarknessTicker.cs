/*
 * A Unity component whose Update runs ZoneDarkness.Tick each frame and records its time with Prof.
 */
using System;
using UnityEngine;

namespace WorldEventAnimControl;

// Drives ZoneDarkness.Tick every frame.
internal class ZoneDarknessTicker : MonoBehaviour
{
    public ZoneDarknessTicker(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        long t = Prof.Now();
        ZoneDarkness.Tick();
        Prof.Add("ZoneDarkness", t);
    }
}
