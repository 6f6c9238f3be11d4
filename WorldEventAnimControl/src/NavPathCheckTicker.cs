/*
 * Unity component whose Update runs NavPathCheck.Tick once per frame while it is enabled.
 */
using UnityEngine;

namespace WorldEventAnimControl
{
    internal class NavPathCheckTicker : MonoBehaviour
    {
        public NavPathCheckTicker(nint ptr) : base(ptr)
        {
        }

        void Update()
        {
            NavPathCheck.Tick();
        }
    }
}
