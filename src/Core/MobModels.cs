/*
 * Reads the embedded models.json once into a palette of material entries and a table of model
 * definitions, and builds a named model as a GameObject hierarchy on request. Palette and Build
 * call Load themselves. Build makes one pivot per part and links the pivots by parent name. It
 * hangs a collider-free primitive under each shaped pivot, adds anchors, and records everything in
 * arrays on a MobRig on the new root. names, parts, parent, restPos and restRot share the part
 * index, while renderers, keys and owner are indexed over shaped parts only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MobPack.Core
{
    /// <summary>
    /// The embedded resources and the model definitions of models.json: a palette of material keys and,
    /// per model, primitive parts (each an unscaled pivot with an optional primitive mesh child) and anchors.
    /// </summary>
    internal static class MobModels
    {
        /// <summary>
        /// Null until Load has run; Load treats a non-null value as already loaded.
        /// </summary>
        private static Dictionary<string, ModelDef> models;
        private static Dictionary<string, PaletteEntry> palette;

        internal static Dictionary<string, PaletteEntry> Palette
        {
            get { Load(); return palette; }
        }

        internal static void Load()
        {
            // Parsed once; a failure throws and leaves nothing loaded.
            if (models != null) return;
            // JsonUtility fills ModelFile from the decoded text by field name; Res throws
            // FileNotFoundException if models.json is not embedded.
            var file = JsonUtility.FromJson<ModelFile>(System.Text.Encoding.UTF8.GetString(Res("models.json")));
            // ToDictionary throws on a repeated palette key or model name, so each must be unique
            // in models.json.
            palette = file.palette.ToDictionary(p => p.key, p => p);
            models = file.models.ToDictionary(m => m.name, m => m);
            Plugin.Log.LogInfo($"MobPack models: {models.Count} models, {palette.Count} palette keys.");
        }

        /// <summary>Bytes of an embedded resource; the name is its path under Resources, e.g. "tex/metal_a.jpg".</summary>
        internal static byte[] Res(string name)
        {
            // GetManifestResourceStream returns null for an unknown name instead of throwing, so
            // the check below turns that into a named exception.
            using (Stream s = typeof(MobModels).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) throw new FileNotFoundException("MobPack: missing embedded resource " + name);
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Every object this creates goes on layer; an unknown model name throws before anything is
        /// created.
        /// </summary>
        internal static MobRig Build(string model, Transform parent, int layer)
        {
            Load();
            if (!models.TryGetValue(model, out var def)) throw new KeyNotFoundException("MobPack: unknown model " + model);
            var root = new GameObject(model);
            root.layer = layer;
            root.transform.SetParent(parent, false);
            var rig = root.AddComponent<MobRig>();
            rig.model = root.transform;
            rig.segLength = def.segLength;

            int n = def.parts.Length;
            rig.names = def.parts.Select(p => p.name).ToArray();
            rig.parts = new Transform[n];
            rig.parent = new int[n];
            rig.hidden = new bool[n];
            var rends = new List<Renderer>();
            var keys = new List<string>();
            var owners = new List<int>();
            // Pivots first, so a part may name any other part as its parent.
            for (int i = 0; i < n; i++)
            {
                var go = new GameObject(def.parts[i].name);
                go.layer = layer;
                rig.parts[i] = go.transform;
            }
            for (int i = 0; i < n; i++)
            {
                PartDef p = def.parts[i];
                // A parent name that matches no part gives -1 from Array.IndexOf, the same as no
                // parent, so that part hangs from the root; with repeated names the first match
                // wins.
                rig.parent[i] = string.IsNullOrEmpty(p.parent) ? -1 : Array.IndexOf(rig.names, p.parent);
                Transform t = rig.parts[i];
                t.SetParent(rig.parent[i] >= 0 ? rig.parts[rig.parent[i]] : root.transform, false);
                // V turns a missing or wrong-length array into zero; rot is in Euler degrees, so
                // [0, 90, 0] turns the pivot a quarter turn about its local up axis.
                t.localPosition = V(p.pos);
                t.localRotation = Quaternion.Euler(V(p.rot));
                // A part without a shape stays a bare pivot and adds no renderer, so renderers,
                // keys and owner can be shorter than parts.
                if (string.IsNullOrEmpty(p.shape)) continue;
                // The mesh is a child so its scale never reaches child parts or anchors.
                var mesh = GameObject.CreatePrimitive(Shape(p.shape));
                mesh.name = p.name + "_mesh";
                mesh.layer = layer;
                // The hitbox is separate, so the primitive's own collider goes.
                var col = mesh.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.DestroyImmediate(col);
                mesh.transform.SetParent(t, false);
                mesh.transform.localPosition = V(p.off);
                mesh.transform.localRotation = Quaternion.Euler(V(p.mrot));
                // Size needs its own length check because V would give a zero scale and an
                // invisible mesh; without a valid size the primitive keeps unit scale.
                mesh.transform.localScale = p.size != null && p.size.Length == 3 ? V(p.size) : Vector3.one;
                rends.Add(mesh.GetComponent<Renderer>());
                keys.Add(p.key);
                // owner points each renderer back to its part, so parts [body with shape, joint
                // without, head with shape] give owner [0, 2].
                owners.Add(i);
            }
            // Captured after every pivot is placed, so the rest pose is the pose given in the
            // file.
            rig.restPos = rig.parts.Select(t => t.localPosition).ToArray();
            rig.restRot = rig.parts.Select(t => t.localRotation).ToArray();
            rig.renderers = rends.ToArray();
            rig.keys = keys.ToArray();
            rig.owner = owners.ToArray();

            // A model without anchors still gets empty, non-null anchor arrays.
            var anchors = def.anchors ?? new AnchorDef[0];
            rig.anchorNames = anchors.Select(a => a.name).ToArray();
            rig.anchors = new Transform[anchors.Length];
            for (int i = 0; i < anchors.Length; i++)
            {
                var go = new GameObject(anchors[i].name);
                go.layer = layer;
                // Anchors find their parent part the same way parts do, falling back to the root,
                // and get a position but no rotation.
                int pi = string.IsNullOrEmpty(anchors[i].parent) ? -1 : Array.IndexOf(rig.names, anchors[i].parent);
                go.transform.SetParent(pi >= 0 ? rig.parts[pi] : root.transform, false);
                go.transform.localPosition = V(anchors[i].pos);
                rig.anchors[i] = go.transform;
            }
            return rig;
        }

        /// <summary>
        /// [1, 2, 3] gives (1, 2, 3); null or any length other than 3 gives zero.
        /// </summary>
        private static Vector3 V(float[] a) => a != null && a.Length == 3 ? new Vector3(a[0], a[1], a[2]) : Vector3.zero;

        private static PrimitiveType Shape(string s)
        {
            // Names must match exactly, in lower case; anything else throws.
            switch (s)
            {
                case "cube": return PrimitiveType.Cube;
                case "sphere": return PrimitiveType.Sphere;
                case "cylinder": return PrimitiveType.Cylinder;
                case "capsule": return PrimitiveType.Capsule;
                default: throw new ArgumentException("MobPack: unknown primitive " + s);
            }
        }

        /// <summary>
        /// JsonUtility fills these by field name, so the names must match the keys in
        /// models.json.
        /// </summary>
        [Serializable]
        internal class PaletteEntry
        {
            public string key;
            public string tex;
            public float[] color;
            public float tile;
            public float normalStr;
            public float metal;
            public float smooth;
            public float[] emit;
            public float emitI;
        }

        [Serializable]
        private class PartDef
        {
            public string name, parent, shape, key;
            /// <summary>
            /// pos and rot place the pivot, while off, mrot and size place only its mesh child.
            /// </summary>
            public float[] pos, rot, off, mrot, size;
        }

        [Serializable]
        private class AnchorDef
        {
            public string name, parent;
            public float[] pos;
        }

        [Serializable]
        private class ModelDef
        {
            public string name;
            public float segLength;
            public PartDef[] parts;
            public AnchorDef[] anchors;
        }

        [Serializable]
        private class ModelFile
        {
            public PaletteEntry[] palette;
            public ModelDef[] models;
        }
    }
}
