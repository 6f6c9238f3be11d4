/*
 * Runs BridgeCollapse.Tick once per Unity frame from Update, reporting it to Prof under the
 * "BridgeCollapse" label.
 */
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace WorldEventAnimControl;

internal class BridgeCollapseTicker : MonoBehaviour
{
    public BridgeCollapseTicker(System.IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        long t0 = Prof.Now();
        BridgeCollapse.Tick();
        Prof.Add("BridgeCollapse", t0);
    }
}
