// Stand-in for the game's global-namespace player, camera, item, pickup and damage types.
using Agents;
using GameData;
using Player;
using UnityEngine;

/// <summary>A camera that looks by yaw and pitch.</summary>
public partial class LookCameraController : MonoBehaviour
{
    public LookCameraController(IntPtr p) : base(p) { }
    public float m_yaw, m_pitch;
}

/// <summary>The local player's first-person camera: holder transform, position offset and shake state.</summary>
public partial class FPSCamera : LookCameraController
{
    public FPSCamera(IntPtr p) : base(p) { }
    public Transform HolderTransform;
    public Vector3 m_posOffsetTarget;
    public bool PlayerMoveEnabled = true;
    public float m_constantShakeAmount;
    public float ShakeDuration, ShakeAmplitude, ShakeFrequency;
    public PostProcessingAdapter m_postProcessing;
    public Vector3 Position => transform.position;
    public Quaternion Rotation { get => transform.rotation; set => transform.rotation = value; }
    public void SetNewPosOffset(Vector3 offset) => m_posOffsetTarget = offset;
    public void Shake(float duration, float amplitude, float frequency) { ShakeDuration = duration; ShakeAmplitude = amplitude; ShakeFrequency = frequency; }
}

/// <summary>The camera's post-processing hook-up.</summary>
public partial class PostProcessingAdapter : MonoBehaviour
{
    public PostProcessingAdapter(IntPtr p) : base(p) { }
    public bool m_useOldStack, m_enabled = true, m_outdoorRendering;
    public UnityEngine.Rendering.PostProcessing.PostProcessVolume m_ppVolume;
    public UnityEngine.Rendering.PostProcessing.AutoExposure m_autoExposure;
    public UnityEngine.Rendering.PostProcessing.Bloom m_bloom;
    public UnityEngine.Rendering.PostProcessing.Vignette m_vignette;
}

/// <summary>Settings applied to the game: camera shake is scaled by the user's setting.</summary>
public static partial class CellSettingsApply
{
    public static float CameraShakeSetting = 1f;
    public static float ApplyCameraShakeAmount(float value) => value * CameraShakeSetting;
}

/// <summary>The first-person arms: the left hand's IK target.</summary>
public partial class PlayerFPSBody : MonoBehaviour
{
    public PlayerFPSBody(IntPtr p) : base(p) { }
    public Transform m_leftArmTarget;
    public void SetLeftArmTargetPosRot(Transform target) => m_leftArmTarget = target;
}

public enum pInfectionMode { Add = 0, Set = 1 }
public enum pInfectionEffect { None = 0, DesinfectionPack = 1 }
/// <summary>An infection change as sent over the network.</summary>
public partial struct pInfection { public float amount; public pInfectionMode mode; public pInfectionEffect effect; }
/// <summary>A small damage amount as sent over the network.</summary>
public partial struct pMiniDamageData { public float damage; }

/// <summary>Health kept in step across the session; here the session is one machine and the master.</summary>
public partial class Dam_SyncedDamageBase : MonoBehaviour
{
    public Dam_SyncedDamageBase(IntPtr p) : base(p) { }
    public float HealthMax = 25f;
    public float Health = 25f;

    /// <summary>Fall damage is sent to the master, which is this machine, and received at once.</summary>
    public void FallDamage(float dam)
    {
        var data = new pMiniDamageData { damage = dam };
        if (this is Dam_PlayerDamageLocal local) local.ReceiveFallDamage(data);
        else if (this is Dam_PlayerDamageBase player) player.ReceiveFallDamage(data);
    }
}

/// <summary>A player's health and infection; at zero health the player goes down.</summary>
public partial class Dam_PlayerDamageBase : Dam_SyncedDamageBase
{
    public Dam_PlayerDamageBase(IntPtr p) : base(p) { }
    public PlayerAgent Owner => GetComponentInParent<PlayerAgent>();
    public float Infection;
    public pInfectionEffect LastInfectionEffect;

    public void ReceiveFallDamage(pMiniDamageData data) => TakeDamage(data.damage);

    public void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, float staggerMulti, float precisionMulti,
        float environmentMulti, float backstabberMulti, float sleeperMulti, bool skipLimbDestruction,
        DamageNoiseLevel damageNoiseLevel = DamageNoiseLevel.Normal, uint gearCategoryId = 0u) => TakeDamage(dam);

    public void TentacleAttackDamage(float dam, Agent sourceAgent, Vector3 position) => TakeDamage(dam);

    public void SendSetHealth(float health) => Health = Mathf.Clamp(health, 0f, HealthMax);
    public void AddHealth(float health, Agent source) => Health = Mathf.Clamp(Health + health, 0f, HealthMax);

    public void ModifyInfection(pInfection data, bool sync, bool updatePageMap)
    {
        Infection = Mathf.Clamp01(data.mode == pInfectionMode.Set ? data.amount : Infection + data.amount);
        LastInfectionEffect = data.effect;
    }

    private void TakeDamage(float dam)
    {
        var owner = Owner;
        if (owner != null && !owner.Alive) return;
        Health = Mathf.Max(0f, Health - dam);
        if (Health <= 0f && owner != null)
        {
            owner.Alive = false;
            owner.Locomotion?.ChangeState(PlayerLocomotion.PLOC_State.Downed, false);
        }
    }
}

/// <summary>The local player's health: receives fall damage like the base.</summary>
public partial class Dam_PlayerDamageLocal : Dam_PlayerDamageBase
{
    public Dam_PlayerDamageLocal(IntPtr p) : base(p) { }
    public new void ReceiveFallDamage(pMiniDamageData data) => base.ReceiveFallDamage(data);
}
