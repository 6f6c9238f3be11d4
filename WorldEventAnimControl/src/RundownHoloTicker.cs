using UnityEngine;

namespace WorldEventAnimControl;

// 프레임당 한 번(LateUpdate) RundownHolo.Tick()을 돌리고 걸린 시간을 기록한다.
internal class RundownHoloTicker : MonoBehaviour
{
    public RundownHoloTicker(System.IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// LateUpdate runs after every Update this frame, so Tick sees their results.
    /// </summary>
    private void LateUpdate()
    {
        var t0 = Prof.Now();
        RundownHolo.Tick();
        Prof.Add("RundownHolo", t0);
    }
}
