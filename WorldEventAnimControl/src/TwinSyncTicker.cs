/*
 * Times each per-frame TwinSync.Tick call with Prof, adding the elapsed time under the "TwinSync"
 * label.
 */
using System;
using UnityEngine;

namespace WorldEventAnimControl;

// Drives TwinSync.Tick every frame.
internal class TwinSyncTicker : MonoBehaviour
{
    public TwinSyncTicker(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        long t = Prof.Now();
        TwinSync.Tick();
        Prof.Add("TwinSync", t);
    }
}
