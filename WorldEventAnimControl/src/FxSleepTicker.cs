/*
 * MonoBehaviour whose Update calls FxSleep.Tick every frame, wrapped between Prof.Now and Prof.Add
 * under the name FxSleep.
 */
using UnityEngine;

namespace WorldEventAnimControl;

// 매 프레임 FxSleep.Tick을 부르는 MonoBehaviour.
internal class FxSleepTicker : MonoBehaviour
{
    public FxSleepTicker(System.IntPtr ptr) : base(ptr) { }
    private void Update()
    {
        long t = Prof.Now();
        FxSleep.Tick();
        Prof.Add("FxSleep", t);
    }
}
