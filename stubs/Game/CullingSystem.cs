// Stand-in for the game's CullingSystem namespace: culling nodes, cullable pieces, lights and cameras keeping their visibility state.
using AIGraph;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace CullingSystem
{
    using Il2CppSystem.Collections.Generic;

    /// <summary>A piece that culling shows and hides. Show acts only on a hidden piece, HideSafe only on a shown one.</summary>
    public partial class C_Cullable : Il2CppSystem.Object
    {
        public bool IsShown;
        public Bounds Bounds;

        public void Show()
        {
            if (this is C_CullBucket b) b.Show();
            else if (this is C_CullingCluster c) c.Show();
            else IsShown = true;
        }

        public void Hide()
        {
            if (this is C_CullBucket b) b.Hide();
            else if (this is C_CullingCluster c) c.Hide();
            else IsShown = false;
        }

        public void HideSafe()
        {
            if (this is C_CullBucket b) b.HideSafe();
            else if (this is C_CullingCluster c) c.HideSafe();
            else IsShown = false;
        }

        internal static void SetRenderers(IEnumerable<Renderer> renderers, bool on)
        {
            if (renderers == null) return;
            foreach (var r in renderers) if (r != null) r.enabled = on;
        }
    }

    /// <summary>A bucket of renderers of one node.</summary>
    public partial class C_CullBucket : C_Cullable
    {
        public List<Renderer> Renderers = new();

        public new void Show() { if (IsShown) return; IsShown = true; SetRenderers(Renderers, true); }
        public new void Hide() { IsShown = false; SetRenderers(Renderers, false); }
        public new void HideSafe() { if (IsShown) Hide(); }
    }

    /// <summary>A fixed cluster of renderers.</summary>
    public partial class C_CullingCluster : C_Cullable
    {
        public Il2CppReferenceArray<Renderer> Renderers = new(0);

        public new void Show() { if (IsShown) return; IsShown = true; SetRenderers(Renderers, true); }
        public new void Hide() { IsShown = false; SetRenderers(Renderers, false); }
        public new void HideSafe() { if (IsShown) Hide(); }
    }

    /// <summary>The culling node of a course node: its buckets, static pieces and lights.</summary>
    public partial class C_Node : Il2CppSystem.Object
    {
        public AIG_CourseNode CourseNode;
        public bool IsShown;
        public List<C_CullBucket> CullBucketsInTree_List = new();
        public List<C_Cullable> m_staticCullables = new();
        public List<C_Light> m_cLights = new();

        public void Show()
        {
            IsShown = true;
            foreach (var b in CullBucketsInTree_List) b?.Show();
            foreach (var c in m_staticCullables) c?.Show();
            foreach (var l in m_cLights) if (l != null) l.Show();
        }

        public void Hide()
        {
            IsShown = false;
            foreach (var b in CullBucketsInTree_List) b?.Hide();
            foreach (var c in m_staticCullables) c?.Hide();
            foreach (var l in m_cLights) if (l != null) l.Hide();
        }
    }

    /// <summary>A light under culling. Shown lights ask the manager to be drawn; SetOn switches it.</summary>
    public partial class C_Light : MonoBehaviour
    {
        public C_Light(IntPtr p) : base(p) { }
        public Light m_unityLight;
        public CL_Light m_clusterLight;
        public CL_ShadowGenerator m_shadowGenerator;
        public bool m_isSpot, m_isStatic;
        public bool IsShown;
        public List<C_Cullable> StaticCullables = new();
        public C_Node m_sourceNode;

        public void SetOn(bool mode)
        {
            if (m_clusterLight != null) m_clusterLight.m_isOn = mode;
            if (m_unityLight != null) m_unityLight.enabled = mode;
        }

        public void Show()
        {
            IsShown = true;
            var wants = m_isSpot ? C_CullingManager.SpotLights_WantsToShow : C_CullingManager.PointLights_WantsToShow;
            if (!wants.Contains(this)) wants.Add(this);
        }

        public void Hide()
        {
            IsShown = false;
            (m_isSpot ? C_CullingManager.SpotLights_WantsToShow : C_CullingManager.PointLights_WantsToShow).Remove(this);
        }

        /// <summary>Moves the light into the given node's light list.</summary>
        public void SetSourceNode(C_Node node)
        {
            m_sourceNode?.m_cLights.Remove(this);
            m_sourceNode = node;
            if (node != null && !node.m_cLights.Contains(this)) node.m_cLights.Add(this);
        }
    }

    /// <summary>Follows a moving object (enemy, camera) from node to node.</summary>
    public partial class C_MovingCuller : Il2CppSystem.Object
    {
        /// <summary>Distance within which the object's course node is searched.</summary>
        public static float NodeSearchDistance = 4f;
        public C_Node CurrentNode;
        public eDimensionIndex DimensionIndex;
        public Vector3 Position;

        /// <summary>Moves to the culling node of the course node at the new position (kept when none is found).</summary>
        public void UpdatePosition(eDimensionIndex dimensionIndex, Vector3 position)
        {
            DimensionIndex = dimensionIndex;
            Position = position;
            if (AIG_CourseNode.TryGetCourseNode(dimensionIndex, position, NodeSearchDistance, out var cn) && cn?.m_cullNode != null)
                CurrentNode = cn.m_cullNode;
        }
    }

    /// <summary>A camera running visibility: the node it stands in is shown, the one it left is hidden.</summary>
    public partial class C_Camera : MonoBehaviour
    {
        public C_Camera(IntPtr p) : base(p) { }
        public C_MovingCuller m_cullAgent = new();
        private C_Node m_shownNode;

        public void RunVisibility()
        {
            var node = m_cullAgent?.CurrentNode;
            if (m_shownNode != null && m_shownNode != node) m_shownNode.Hide();
            if (node != null && !node.IsShown) node.Show();
            m_shownNode = node;
            C_CullingManager.SortAndUpdateLights();
        }

        public void RunVisibilityOnPreCull() => RunVisibility();
    }

    /// <summary>The lights that want to be drawn and those drawn this frame.</summary>
    public partial class C_CullingManager : Il2CppSystem.Object
    {
        public static List<C_Light> PointLights_WantsToShow = new();
        public static List<C_Light> SpotLights_WantsToShow = new();
        public static List<C_Light> VisiblePointLights = new();
        public static List<C_Light> VisibleSpotLights = new();

        /// <summary>Rebuilds the visible light lists from the shown lights that want to be drawn.</summary>
        public static void SortAndUpdateLights()
        {
            VisiblePointLights.Clear();
            VisibleSpotLights.Clear();
            foreach (var l in PointLights_WantsToShow) if (l != null && l.IsShown) VisiblePointLights.Add(l);
            foreach (var l in SpotLights_WantsToShow) if (l != null && l.IsShown) VisibleSpotLights.Add(l);
        }
    }

    /// <summary>Culling of single renderers: a culled renderer is one culling switched off.</summary>
    public static partial class C_RendererExtensions
    {
        public static bool IsCulled(this Renderer renderer) => !renderer.enabled;
        public static void CullShow(this Renderer renderer) => renderer.enabled = true;
    }
}
