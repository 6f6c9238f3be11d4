/*
 * A Unity component whose per-frame Update advances every running gate through HoloGate.Tick,
 * timed by Prof.Now and Prof.Add under "HoloGate".
 */
using System;
using UnityEngine;
using BepInEx;
using BepInEx.Unity.IL2CPP.Utils;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using GameData;
using Player;
using Enemies;
using Random = UnityEngine.Random;

namespace WorldEventAnimControl
{
    // ============================================================ HoloGateTicker
    // Drives HoloGate.Tick every frame.
    internal class HoloGateTicker : MonoBehaviour
    {
        /// <summary>
        /// IL2CPP-injected MonoBehaviours need this native-pointer constructor.
        /// </summary>
        public HoloGateTicker(IntPtr ptr) : base(ptr) { }
        private void Update()
        {
            long t = Prof.Now();
            HoloGate.Tick();
            Prof.Add("HoloGate", t);
        }
    }
}
