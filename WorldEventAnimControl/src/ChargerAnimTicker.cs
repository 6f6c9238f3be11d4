/*
 * Unity calls Update each frame; it runs ChargerAnim.Tick between Prof calls tagged "ChargerAnim".
 */
using UnityEngine;

namespace WorldEventAnimControl;

internal class ChargerAnimTicker : MonoBehaviour
{
    public ChargerAnimTicker(System.IntPtr ptr) : base(ptr)
    {
    }

    private void Update()
    {
        var _ = Prof.Now();
        ChargerAnim.Tick();
        Prof.Add("ChargerAnim", _);
    }
}
