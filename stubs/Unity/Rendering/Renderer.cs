// Stand-in for the Unity engine: renderers, mesh filter and mesh, since the engine cannot run here.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool m_Enabled = true;
        private Material[] m_Materials = new Material[0];
        [NonSerialized] private bool instanced;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// This stub counts a renderer as visible when it is enabled and active in the hierarchy;
        /// Unity's isVisible is true only while some camera renders it.
        /// </summary>
        public bool isVisible => m_Enabled && gameObject != null && gameObject.activeInHierarchy;

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; instanced = false; }
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                var m = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
                m[0] = value;
                m_Materials = m;
                instanced = false;
            }
        }

        // Reading material or materials gives this renderer its own copies, as the engine does.
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    var m = new Material[m_Materials.Length];
                    for (int i = 0; i < m.Length; i++)
                        m[i] = m_Materials[i] != null ? new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" } : null;
                    m_Materials = m;
                    instanced = true;
                }
                return (Material[])m_Materials.Clone();
            }
            set { sharedMaterials = value; instanced = true; }
        }

        public Material material
        {
            get { var m = materials; return m.Length > 0 ? m[0] : null; }
            set { sharedMaterial = value; instanced = true; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }
}
