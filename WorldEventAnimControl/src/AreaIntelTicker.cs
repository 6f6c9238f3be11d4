using System;
using HarmonyLib;
using UnityEngine;
using LevelGeneration;

namespace WorldEventAnimControl
{
    /// <summary>
    /// 경량 초소 측정기(AreaIntel) 주기화용 컴포넌트.
    /// Update()마다 AreaIntel.Tick()을 호출.
    /// </summary>
    class AreaIntelTicker : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop calls this pointer constructor to wrap the native component instance.
        /// </summary>
        public AreaIntelTicker(IntPtr ptr) : base(ptr) { }

        void Update()
        {
            long t = Prof.Now();
            AreaIntel.Tick();
            Prof.Add("AreaIntel", t);
        }
    }
}
