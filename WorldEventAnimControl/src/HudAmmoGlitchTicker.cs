/*
 * Measures each per-frame HudAmmoGlitch.Tick with Prof, adding the elapsed time under the
 * "HudAmmoGlitch" label.
 */
using System;
using UnityEngine;

namespace WorldEventAnimControl;

// Drives HudAmmoGlitch.Tick every frame.
internal class HudAmmoGlitchTicker : MonoBehaviour
{
    public HudAmmoGlitchTicker(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        long t = Prof.Now();
        HudAmmoGlitch.Tick();
        Prof.Add("HudAmmoGlitch", t);
    }
}
