/*
 * Unity component that, once per frame, runs CellFallback.Tick and records its elapsed time under
 * "CellFallback", measured from a Prof.Now timestamp taken just before the call.
 */
using GTFO.API.JSON;
using System;
using System.IO;
using System.Linq.Expressions;
using System.Text.Json.Serialization;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Video;
using Logger = BepInEx.Logging.Logger;
using Object = Il2CppSystem.Object;
using Path = System.IO.Path;

namespace WorldEventAnimControl;

internal class CellFallbackTicker : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop-injected types need this pointer constructor to wrap their native object.
    /// </summary>
    public CellFallbackTicker(IntPtr ptr) : base(ptr) { }
    private void Update() {
        long t = Prof.Now(); CellFallback.Tick(); Prof.Add("CellFallback", t);
    }
}
