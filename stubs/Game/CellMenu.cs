// Stand-in for the game's CellMenu namespace: menu pages, rundown selection, expedition icons and inventory slots.
using TMPro;
using UnityEngine;
using UnityEngine.Video;

namespace CellMenu
{
    /// <summary>A menu element that can be shown or hidden.</summary>
    public partial class CM_Item : MonoBehaviour
    {
        public CM_Item(IntPtr p) : base(p) { }
        public bool IsVisible = true;
        public void SetVisible(bool visible) { IsVisible = visible; gameObject.SetActive(visible); }
    }

    /// <summary>A menu page; menu sounds posted by any page are kept in order.</summary>
    public partial class CM_PageBase : MonoBehaviour
    {
        public CM_PageBase(IntPtr p) : base(p) { }
        public bool m_isSetup;
        public CM_Item m_cursor;
        public static readonly List<(uint EventID, string DebugName)> PostedSounds = new();
        public static void PostSound(uint eventID, string debug) => PostedSounds.Add((eventID, debug));
    }

    /// <summary>The end credits: a video and its music, chosen by expedition.</summary>
    public partial class CM_PageCredits : CM_PageBase
    {
        public enum ExpeditionName { Default = 0, R8E2 = 1 }

        public CM_PageCredits(IntPtr p) : base(p) { }
        public VideoPlayer video;
        public CM_Item m_skipText;
        public bool m_resetSound;
        public ExpeditionName m_expeditionName;
        public bool m_creditsDone;

        /// <summary>Shows the video and starts it when the page opens.</summary>
        private void OnEnable()
        {
            if (!m_isSetup || video == null) return;
            video.gameObject.SetActive(true);
            video.Play();
        }

        /// <summary>The video reached its end.</summary>
        public void LoopPointReached(VideoPlayer source) => m_creditsDone = true;
    }

    /// <summary>The fade before the success screen; calls OnDone when it is over.</summary>
    public partial class CM_PreSuccessScreen_FadeOut : MonoBehaviour
    {
        public CM_PreSuccessScreen_FadeOut(IntPtr p) : base(p) { }
        public Il2CppSystem.Action OnDone;
        public float m_duration = 2f;
        private float m_timer;
        private bool m_done;

        private void Update()
        {
            if (m_done) return;
            m_timer += Time.deltaTime;
            if (m_timer < m_duration) return;
            m_done = true;
            OnDone?.Invoke();
        }

        private void OnGUI() { }
    }

    /// <summary>One rundown ring on the selection screen.</summary>
    public partial class CM_RundownSelection : MonoBehaviour
    {
        public CM_RundownSelection(IntPtr p) : base(p) { }
        public string RundownKey = "";
        public bool m_isUsed;
        public GUIX_Layer m_guixLayer;
        public Quaternion m_originalRotation = Quaternion.identity;
        public TextMeshPro m_rundownText;
        public void SetIsUsed(bool used) => m_isUsed = used;
    }

    /// <summary>The rundown page: its rings, reveal state, sector summary and expedition window.</summary>
    public partial class CM_PageRundown_New : CM_PageBase
    {
        public CM_PageRundown_New(IntPtr p) : base(p) { }
        public Il2CppSystem.Collections.Generic.List<CM_RundownSelection> m_rundownSelections = new();
        public bool m_rundownIsRevealed, m_isRevealing, m_selectionIsRevealed, m_cortexIntroIsDone;
        public GameObject m_tierMarkerSectorSummary;
        public GameObject m_expeditionWindow;
    }

    public partial class CM_PageExpeditionSuccess : CM_PageBase { public CM_PageExpeditionSuccess(IntPtr p) : base(p) { } }

    /// <summary>One expedition icon on the rundown map, with its texts.</summary>
    public partial class CM_ExpeditionIcon_New : MonoBehaviour
    {
        public CM_ExpeditionIcon_New(IntPtr p) : base(p) { }
        public int ExpIndex;
        public TextMeshPro m_title, m_publicName, m_decryptErrorText, m_artifactHeatText, m_statusText;
    }

    /// <summary>A gear slot in the loadout menu; LoadData fills its description from the gear.</summary>
    public partial class CM_InventorySlotItem : MonoBehaviour
    {
        public CM_InventorySlotItem(IntPtr p) : base(p) { }
        public Gear.GearIDRange m_gearIDRange;
        public string GearDescription = "";
        public bool m_clickable, m_detailedInfo;

        public void LoadData(Gear.GearIDRange idRange, bool clickable, bool detailedInfo)
        {
            m_gearIDRange = idRange;
            m_clickable = clickable;
            m_detailedInfo = detailedInfo;
            GearDescription = idRange != null ? idRange.PublicGearName : "";
        }
    }
}
