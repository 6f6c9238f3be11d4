/*
 * Calls ScreenOverlay.Tick once per frame in Update and records its elapsed time under the
 * "ScreenOverlay" profiling key.
 */
using UnityEngine;

namespace WorldEventAnimControl;

// 화면 전체 이미지(crack 패널/CRT 잡음) — ScreenOverlay.Tick.
internal class ScreenOverlayTicker : MonoBehaviour
{
    public ScreenOverlayTicker(System.IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        var t0 = Prof.Now();
        ScreenOverlay.Tick();
        Prof.Add("ScreenOverlay", t0);
    }
}
