// Stand-in for the game's NavmeshUtils namespace (used by the level's navmesh build): the collector of navmesh build sources.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.AI;

namespace NavmeshUtils
{
    /// <summary>Collects navmesh build sources from the colliders under some roots, counting what it rejects and why.</summary>
    public partial class NavMeshSourceCollector : Il2CppSystem.Object
    {
        public LayerMask m_layerMask = -1;
        public int m_notStatic, m_notActive, m_wrongLayer, m_noCollider, m_wasTrigger, m_missingMesh, m_badColliderType;

        /// <summary>Static, active objects on the mask give a box source per BoxCollider and a mesh source per MeshCollider (mesh from its MeshFilter).</summary>
        public void CollectNavMeshSources(Il2CppReferenceArray<GameObject> roots, Il2CppSystem.Collections.Generic.List<NavMeshBuildSource> resultingSources)
        {
            m_notStatic = m_notActive = m_wrongLayer = m_noCollider = m_wasTrigger = m_missingMesh = m_badColliderType = 0;
            if (roots == null || resultingSources == null) return;
            foreach (var root in roots)
            {
                if (root == null) continue;
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                {
                    var go = t.gameObject;
                    if (!go.activeInHierarchy) { m_notActive++; continue; }
                    if (!go.isStatic) { m_notStatic++; continue; }
                    if ((m_layerMask.value & (1 << go.layer)) == 0) { m_wrongLayer++; continue; }
                    var colliders = go.GetComponents<Collider>();
                    if (colliders.Length == 0) { m_noCollider++; continue; }
                    foreach (var c in colliders)
                    {
                        if (c.isTrigger) { m_wasTrigger++; continue; }
                        if (c is BoxCollider box)
                            resultingSources.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Box, size = box.size, component = box,
                                transform = t.localToWorldMatrix * Matrix4x4.TRS(box.center, Quaternion.identity, Vector3.one) });
                        else if (c is MeshCollider)
                        {
                            var mesh = go.GetComponent<MeshFilter>()?.sharedMesh;
                            if (mesh == null) { m_missingMesh++; continue; }
                            resultingSources.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, sourceObject = mesh, component = c, transform = t.localToWorldMatrix });
                        }
                        else m_badColliderType++;
                    }
                }
            }
        }
    }
}
