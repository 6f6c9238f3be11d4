/*
 * Each frame, runs the lamp computation and records its elapsed time under the "LampLights"
 * profiling label.
 */
using System;
using UnityEngine;

namespace WorldEventAnimControl;

// 매 프레임 램프를 계산하는 오브젝트.
internal class LampLightsTicker : MonoBehaviour
{
    public LampLightsTicker(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        long t = Prof.Now();
        LampLights.Tick();
        Prof.Add("LampLights", t);
    }
}
