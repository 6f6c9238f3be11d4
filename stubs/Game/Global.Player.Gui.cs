// Stand-in for the game's global-namespace GUI and HUD types: GUI layers, HUD panels, nav markers, map, watermark.
using TMPro;
using UnityEngine;

/// <summary>The GUI root: its layers are settable singletons set by the host or a test.</summary>
public partial class GuiManager : MonoBehaviour
{
    public GuiManager(IntPtr p) : base(p) { }
    public static PlayerGuiLayer PlayerLayer { get; set; }
    public static NavMarkerLayer NavMarkerLayer { get; set; }
}

public partial class GuiLayer : MonoBehaviour { public GuiLayer(IntPtr p) : base(p) { } }

/// <summary>The in-level HUD: inventory panel, warden intel and objective timer.</summary>
public partial class PlayerGuiLayer : GuiLayer
{
    public PlayerGuiLayer(IntPtr p) : base(p) { }
    public PUI_Inventory Inventory;
    public PUI_WardenIntel m_wardenIntel;
    public PUI_ObjectiveTimer m_objectiveTimer;
}

public partial class PUI_Inventory : MonoBehaviour { public PUI_Inventory(IntPtr p) : base(p) { } }

public partial class PUI_InventoryItem : MonoBehaviour
{
    public PUI_InventoryItem(IntPtr p) : base(p) { }
    public TextMeshPro m_selected_ammoTotal, m_slim_ammoTotal;
}

/// <summary>Sub-objective messages are kept in the order shown.</summary>
public partial class PUI_WardenIntel : MonoBehaviour
{
    public PUI_WardenIntel(IntPtr p) : base(p) { }
    public readonly List<string> ShownMessages = new();
    public void ShowSubObjectiveMessage(string header, string message, bool isTimer, float width, float duration, Il2CppSystem.Action onDone)
        => ShownMessages.Add(header + message);
}

/// <summary>The objective countdown: keeps whether it is shown, its title and its last time.</summary>
public partial class PUI_ObjectiveTimer : MonoBehaviour
{
    public PUI_ObjectiveTimer(IntPtr p) : base(p) { }
    public bool TimerActive, TimerTextEnabled;
    public string Title = "";
    public float TimeLeft, TimeTotal;
    public Color TimerColor = Color.white;
    public void SetTimerActive(bool active, bool animate) => TimerActive = active;
    public void UpdateTimerTitle(string title) => Title = title;
    public void SetTimerTextEnabled(bool enabled) => TimerTextEnabled = enabled;
    public void UpdateTimerText(float timeLeft, float timeTotal, Color color) { TimeLeft = timeLeft; TimeTotal = timeTotal; TimerColor = color; }
}

public enum ePUIMessageStyle { Default = 0, Warning = 1, Message = 2 }

/// <summary>The interaction prompt: keeps the message it was last given.</summary>
public partial class InteractionGuiLayer : GuiLayer
{
    public InteractionGuiLayer(IntPtr p) : base(p) { }
    public string Message = "";
    public ePUIMessageStyle MessageStyle;
    public int MessagePriority;
    public void SetMessage(string msg, ePUIMessageStyle style, int priority) { Message = msg; MessageStyle = style; MessagePriority = priority; }
}

[Flags] public enum NavMarkerOption { Empty = 0 }
public enum eNavMarkerStyle { PlayerPing = 0, ObjectiveItem = 1 }

/// <summary>A marker on the HUD that follows an object.</summary>
public partial class NavMarker : MonoBehaviour
{
    public NavMarker(IntPtr p) : base(p) { }
    public GameObject m_trackingObj;
    public NavMarkerOption m_options;
    public eNavMarkerStyle m_style;
    public string m_title = "";
    public bool m_visible = true;
    public Color m_color = Color.white;
    public float m_alpha = 1f;
    public bool m_pinEnabled;
    public void SetVisible(bool visible) => m_visible = visible;
    public void SetColor(Color color) => m_color = color;
    public void SetAlpha(float alpha) => m_alpha = alpha;
    public void SetPinEnabled(bool enabled) => m_pinEnabled = enabled;
    public void SetStyle(eNavMarkerStyle style) => m_style = style;
    public void SetTitle(string title) => m_title = title ?? "";
}

/// <summary>Holds the placed markers, each on its own GameObject under the layer.</summary>
public partial class NavMarkerLayer : GuiLayer
{
    public NavMarkerLayer(IntPtr p) : base(p) { }
    public readonly List<NavMarker> m_markersActive = new();

    public NavMarker PrepareGenericMarker(GameObject trackingObj)
    {
        var go = new GameObject("NavMarker");
        go.transform.SetParent(transform, false);
        var m = go.AddComponent<NavMarker>();
        m.m_trackingObj = trackingObj;
        m_markersActive.Add(m);
        return m;
    }

    public NavMarker PlaceCustomMarker(NavMarkerOption options, GameObject trackingObj, string infoText, float duration, bool displayDistance)
    {
        var m = PrepareGenericMarker(trackingObj);
        m.m_options = options;
        m.SetTitle(infoText);
        return m;
    }

    public void RemoveMarker(NavMarker marker)
    {
        if (marker is null) return;
        m_markersActive.Remove(marker);
        if (marker) Destroy(marker.gameObject);
    }
}

/// <summary>The corner watermark text.</summary>
public partial class PUI_Watermark : MonoBehaviour
{
    public PUI_Watermark(IntPtr p) : base(p) { }
    public TextMeshPro m_watermarkText;
    public string m_watermark = "";
    public void UpdateWatermark() { if (m_watermarkText != null) m_watermarkText.text = m_watermark; }
}

public partial class MainMenuGuiLayer : GuiLayer
{
    public MainMenuGuiLayer(IntPtr p) : base(p) { }
    public static MainMenuGuiLayer Current { get; set; }
    public CellMenu.CM_PageRundown_New PageRundownNew;
    public CellMenu.CM_PageExpeditionSuccess PageExpeditionSuccess;
    public CellMenu.CM_PageExpeditionSuccess PageCustomExpeditionSuccess;
}

/// <summary>A layer of vector-GUI elements drawn in one colour.</summary>
public partial class GUIX_Layer : MonoBehaviour
{
    public GUIX_Layer(IntPtr p) : base(p) { }
    public Color Color = Color.white;
    public void SetColor(Color color) => Color = color;
}

/// <summary>A sprite element of a vector-GUI layer.</summary>
public partial class GUIX_ElementSprite : MonoBehaviour
{
    public GUIX_ElementSprite(IntPtr p) : base(p) { }
    public bool useColorFromSpriteRenderer;
}

/// <summary>The map page's level data: the navmesh it extracted and its visibility state.</summary>
public partial class MapDetails : MonoBehaviour
{
    public MapDetails(IntPtr p) : base(p) { }
    public static MapDetails Current { get; set; }
    public static bool FullVisibilityDebug;
    public Mesh m_navmesh;
    public Camera m_camera;
    public Bounds m_bounds;
    public Material m_navmeshMaterial;
    public RenderTexture m_mapTexture;
    public MeshRenderer m_mapMeshRenderer;
    public int m_basisDrawCount;
    public static void SetFullVisibilityDebug(bool on) => FullVisibilityDebug = on;

    /// <summary>Builds the map mesh from the navmesh triangulation and takes its bounds.</summary>
    public void Extract()
    {
        var t = UnityEngine.AI.NavMesh.CalculateTriangulation();
        m_navmesh = new Mesh { name = "MapNavmesh", vertices = t.vertices, triangles = t.indices };
        m_bounds = m_navmesh.bounds;
    }

    /// <summary>Draws the map mesh into the map texture with the map camera (the drawing itself is not rebuilt).</summary>
    public void DrawMapBasis()
    {
        if (m_camera != null) m_camera.targetTexture = m_mapTexture;
        m_basisDrawCount++;
    }
}

/// <summary>One render pass of the UI with its camera.</summary>
public partial class UI_Pass : MonoBehaviour
{
    public UI_Pass(IntPtr p) : base(p) { }
    public Camera Camera;
}

/// <summary>The UI root: the HUD pass is set by the host.</summary>
public partial class UI_Core : MonoBehaviour
{
    public UI_Core(IntPtr p) : base(p) { }
    public static UI_Pass UIPassHUD { get; set; }
}
