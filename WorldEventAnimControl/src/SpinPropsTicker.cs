/*
 * Drives SpinProps and WorldDetach once per frame, recording both through Prof under the SpinProps
 * label.
 */
using System;
using UnityEngine;

namespace WorldEventAnimControl;

internal class SpinPropsTicker : MonoBehaviour
{
    public SpinPropsTicker(IntPtr ptr) : base(ptr) { }
    private void Update() { var t = Prof.Now(); SpinProps.Tick(); WorldDetach.Tick(); Prof.Add("SpinProps", t); }
}
