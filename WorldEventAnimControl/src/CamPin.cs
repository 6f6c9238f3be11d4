/*
 * Holds the camera at the static Pos and Rot while On is set, reapplying them after updates and
 * again just before culling.
 */
using UnityEngine;

namespace WorldEventAnimControl;

internal class CamPin : MonoBehaviour
{
    internal static bool On;
    internal static Vector3 Pos;
    internal static Quaternion Rot = Quaternion.identity;
    public CamPin(nint ptr) : base(ptr) { }
    void LateUpdate() { if (On) { transform.position = Pos; transform.rotation = Rot; } }
    void OnPreCull() { if (On) { transform.position = Pos; transform.rotation = Rot; } }
}
