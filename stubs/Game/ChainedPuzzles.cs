// Stand-in for the game's ChainedPuzzles namespace: chained puzzle instances, scan cores and their manager.
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using TMPro;
using UnityEngine;

namespace ChainedPuzzles
{
    /// <summary>Keeps the puzzle instances of the level and builds new ones from a ChainedPuzzleDataBlock.</summary>
    public partial class ChainedPuzzleManager : Il2CppSystem.Object
    {
        public static ChainedPuzzleManager Current { get; set; } = new();
        public Il2CppSystem.Collections.Generic.List<ChainedPuzzleInstance> m_instances = new();

        /// <summary>Builds the puzzle of the block under parent: one bioscan core (with its sync and HUD) per entry of
        /// the block's ChainedPuzzle list, all at position, each later core with a holopath from the previous one.
        /// Null when the block does not exist.</summary>
        public static ChainedPuzzleInstance CreatePuzzleInstance(uint persistentID, LG_Area sourceArea, Vector3 prevPuzzlePos, Transform parent)
        {
            var data = GameDataBlockBase<ChainedPuzzleDataBlock>.GetBlock(persistentID);
            if (data == null) return null;
            var go = new GameObject("ChainedPuzzleInstance_" + persistentID);
            go.transform.SetParent(parent, false);
            go.transform.position = prevPuzzlePos;
            var inst = go.AddComponent<ChainedPuzzleInstance>();
            inst.Data = data;
            inst.m_sourceArea = sourceArea;
            var cores = new iChainedPuzzleCore[data.ChainedPuzzle.Count];
            for (int i = 0; i < cores.Length; i++)
            {
                var cgo = new GameObject("CP_Bioscan_Core");
                cgo.transform.SetParent(go.transform, false);
                cgo.transform.position = prevPuzzlePos;
                var core = cgo.AddComponent<CP_Bioscan_Core>();
                core.m_position = prevPuzzlePos;
                cgo.AddComponent<CP_Bioscan_Sync>();
                cgo.AddComponent<CP_Bioscan_Hud>();
                if (i > 0)
                {
                    var sgo = new GameObject("CP_Holopath_Spline");
                    sgo.transform.SetParent(cgo.transform, false);
                    sgo.AddComponent<CP_Holopath_Spline>().GeneratePath(((CP_Bioscan_Core)cores[i - 1]).m_position, core.m_position);
                }
                cores[i] = core;
            }
            inst.m_chainedPuzzleCores = cores;
            (Current ??= new()).m_instances.Add(inst);
            return inst;
        }
    }

    /// <summary>One chained puzzle: its cores are scanned one after the other; solved when every core is finished.</summary>
    public partial class ChainedPuzzleInstance : MonoBehaviour
    {
        public ChainedPuzzleInstance(IntPtr p) : base(p) { }
        public ChainedPuzzleDataBlock Data;
        public LG_Area m_sourceArea;
        public Il2CppReferenceArray<iChainedPuzzleCore> m_chainedPuzzleCores = new(0);
        public readonly List<iWardenObjectiveItem> m_requiredItems = new();
        private bool m_active;

        public bool IsSolved => m_chainedPuzzleCores.Length > 0 && m_chainedPuzzleCores.All(c => c != null && c.IsFinished());
        public bool IsActive => m_active && !IsSolved;

        /// <summary>Activate starts the first unfinished core, Deactivate stops the unfinished ones, Solve finishes them all.</summary>
        public void AttemptInteract(eChainedPuzzleInteraction interaction)
        {
            switch (interaction)
            {
                case eChainedPuzzleInteraction.Activate:
                    m_active = true;
                    var next = m_chainedPuzzleCores.FirstOrDefault(c => c != null && !c.IsFinished());
                    next?.Activate();
                    break;
                case eChainedPuzzleInteraction.Deactivate:
                    m_active = false;
                    foreach (var c in m_chainedPuzzleCores) if (c != null && !c.IsFinished()) c.Deactivate();
                    break;
                case eChainedPuzzleInteraction.Solve:
                    foreach (var c in m_chainedPuzzleCores) c?.Finish();
                    m_active = false;
                    break;
            }
        }

        /// <summary>Items the players must carry into the scans.</summary>
        public void AddRequiredItems(Il2CppReferenceArray<iWardenObjectiveItem> requiredItems)
        {
            foreach (var item in requiredItems) if (item != null && !m_requiredItems.Contains(item)) m_requiredItems.Add(item);
        }
    }

    /// <summary>Il2Cpp interface of every puzzle core; a component base here so that TryCast to the concrete core works.</summary>
    public partial class iChainedPuzzleCore : MonoBehaviour
    {
        public iChainedPuzzleCore(IntPtr p) : base(p) { }
        public virtual bool IsFinished() => false;
        public virtual void Activate() { }
        public virtual void Deactivate() { }
        public virtual void Finish() { }
    }

    /// <summary>A bioscan: its state lives in the CP_Bioscan_Sync on the same object.</summary>
    public partial class CP_Bioscan_Core : iChainedPuzzleCore
    {
        public CP_Bioscan_Core(IntPtr p) : base(p) { }
        public Vector3 m_position;
        private CP_Bioscan_Sync Sync => gameObject.GetComponent<CP_Bioscan_Sync>();
        public override bool IsFinished() => Sync is { } s && s.GetCurrentState().status == eBioscanStatus.Finished;
        public override void Activate() => Sync?.SetStateData(eBioscanStatus.Waiting, 0f);
        public override void Deactivate() => Sync?.SetStateData(eBioscanStatus.Disabled, 0f);
        public override void Finish() => Sync?.SetStateData(eBioscanStatus.Finished, 1f);
    }

    /// <summary>A cluster scan: finished when each of its child cores is.</summary>
    public partial class CP_Cluster_Core : iChainedPuzzleCore
    {
        public CP_Cluster_Core(IntPtr p) : base(p) { }
        public Il2CppReferenceArray<iChainedPuzzleCore> m_childCores = new(0);
        public int m_amountOfPuzzles;
        public override bool IsFinished() => m_childCores.Length > 0 && m_childCores.All(c => c != null && c.IsFinished());
        public override void Activate() { foreach (var c in m_childCores) c?.Activate(); }
        public override void Deactivate() { foreach (var c in m_childCores) if (c != null && !c.IsFinished()) c.Deactivate(); }
        public override void Finish() { foreach (var c in m_childCores) c?.Finish(); }
    }

    /// <summary>The replicated state of a bioscan.</summary>
    public partial struct pBioscanState
    {
        public eBioscanStatus status;
        public float progress;
    }

    /// <summary>Holds a bioscan's state; the host or a test drives the scan through SetStateData.</summary>
    public partial class CP_Bioscan_Sync : MonoBehaviour
    {
        public CP_Bioscan_Sync(IntPtr p) : base(p) { }
        private pBioscanState m_state;
        public pBioscanState GetCurrentState() => m_state;
        public void SetStateData(eBioscanStatus status, float progress) => m_state = new pBioscanState { status = status, progress = progress };
    }

    /// <summary>The scan's world HUD: its text and the required items it lists.</summary>
    public partial class CP_Bioscan_Hud : MonoBehaviour
    {
        public CP_Bioscan_Hud(IntPtr p) : base(p) { }
        public TextMeshPro m_bioscanWorldText;
        public bool m_reqItemsEnabled;
        public string[] m_reqItemNames = Array.Empty<string>();

        public void SetupRequiredItems(bool enabled, Il2CppStringArray itemNames)
        {
            m_reqItemsEnabled = enabled;
            m_reqItemNames = itemNames?.ToArray() ?? Array.Empty<string>();
        }
    }

    /// <summary>The line drawn from the previous scan to this one.</summary>
    public partial class CP_Holopath_Spline : MonoBehaviour
    {
        public CP_Holopath_Spline(IntPtr p) : base(p) { }
        public Vector3 m_startPos, m_endPos;
        public void GeneratePath(Vector3 startPos, Vector3 endPos) { m_startPos = startPos; m_endPos = endPos; }
    }

    public partial class CP_PlayerScanner : MonoBehaviour
    {
        public CP_PlayerScanner(IntPtr p) : base(p) { }
        public float m_playerIsCloseDistance;
    }

    /// <summary>The scan's ring and zone visuals: the renderers under it, shown and coloured as told.</summary>
    public partial class CP_Bioscan_Graphics : MonoBehaviour
    {
        public CP_Bioscan_Graphics(IntPtr p) : base(p) { }
        public float m_radius;
        public float m_height;
        public GameObject m_txtScannerInformation;
        public Renderer[] m_renderers;
        public bool m_visible;
        public Color m_color;
        public eChainedPuzzleGraphicsColorMode m_colorMode;

        /// <summary>Collects the renderers of the visual.</summary>
        public void Setup() => m_renderers = GetComponentsInChildren<Renderer>(true);

        public void SetVisible(bool visible, bool playSound)
        {
            m_visible = visible;
            if (m_renderers == null) Setup();
            foreach (var r in m_renderers) if (r != null) r.enabled = visible;
        }

        public void SetColor(Color col)
        {
            m_color = col;
            if (m_renderers == null) Setup();
            foreach (var r in m_renderers) if (r != null) r.material.SetColor("_Color", col);
        }

        public void SetColorMode(eChainedPuzzleGraphicsColorMode mode) => m_colorMode = mode;
    }

    /// <summary>A scan that moves along ScanPositions; with Lerp movement LerpAmount runs over [0, m_amountOfPositions + 1).</summary>
    public partial class CP_BasicMovable : MonoBehaviour
    {
        public CP_BasicMovable(IntPtr p) : base(p) { }
        public MovementType m_typeOfMovement;
        public Il2CppSystem.Collections.Generic.List<Vector3> ScanPositions = new();
        public int m_amountOfPositions;
        public float LerpAmount;

        private void Update() { if (ScanPositions != null && ScanPositions.Count > 1) UpdateMovementRoutine(); }

        /// <summary>One step: places the scan between two of its positions and advances LerpAmount by the frame time.
        /// A LerpAmount outside the positions reads past the list and throws, as in the game.</summary>
        public void UpdateMovementRoutine()
        {
            if (m_typeOfMovement != MovementType.Lerp) return;
            int loop = m_amountOfPositions + 1;
            int i = (int)Math.Floor(LerpAmount);
            Vector3 a = ScanPositions[i], b = ScanPositions[(i + 1) % loop];
            transform.position = Vector3.Lerp(a, b, LerpAmount - i);
            LerpAmount = (LerpAmount + Time.deltaTime) % loop;
        }
    }

    public enum MovementType { Teleport, Lerp }
    public enum eChainedPuzzleInteraction { Activate, Deactivate, Solve }
    public enum eBioscanStatus { Disabled, SplineReveal, Waiting, Scanning, Finished, TimedOut }
    public enum eChainedPuzzleGraphicsColorMode { Default }
}
