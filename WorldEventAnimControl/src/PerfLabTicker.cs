/*
 * Unity component that calls PerfLab.Tick once every frame.
 */
using UnityEngine;

namespace WorldEventAnimControl;

internal class PerfLabTicker : MonoBehaviour
{
    public PerfLabTicker(nint ptr) : base(ptr) { }
    void Update() => PerfLab.Tick();
}
