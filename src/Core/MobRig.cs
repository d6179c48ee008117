using System;
using System.Collections.Generic;
using UnityEngine;

namespace MobPack.Core
{
    /// <summary>
    /// A built model on its root object. Everything lives in public fields so Instantiate carries
    /// it over to each copy; swaps and overrides are per copy and start empty.
    /// </summary>
    public class MobRig : MonoBehaviour
    {
        public Transform model;
        public Transform[] parts;
        public string[] names;
        /// <summary>Index of each part's parent part, -1 for the model root.</summary>
        public int[] parent;
        public Vector3[] restPos;
        public Quaternion[] restRot;
        public Transform[] anchors;
        public string[] anchorNames;
        public Renderer[] renderers;
        /// <summary>Palette key and owning part of each renderer.</summary>
        public string[] keys;
        public int[] owner;
        /// <summary>Parts hidden by SetPartsVisible; SetVisible only flips the whole-model flag.</summary>
        public bool[] hidden;
        public bool visible = true;
        public float segLength;

        private readonly Dictionary<string, string> swapped = new Dictionary<string, string>();
        private readonly Dictionary<string, Material> overrides = new Dictionary<string, Material>();

        public int PartIndex(string name) => names == null ? -1 : Array.IndexOf(names, name);

        public Transform Part(string name)
        {
            int i = PartIndex(name);
            return i >= 0 ? parts[i] : null;
        }

        public Transform Anchor(string name)
        {
            int i = anchorNames == null ? -1 : Array.IndexOf(anchorNames, name);
            return i >= 0 ? anchors[i] : null;
        }

        /// <summary>Rest rotation times the Euler angles, rest position plus the offset; an index below 0 is ignored.</summary>
        public void Pose(int index, Vector3 euler, Vector3 offset = default)
        {
            if (index < 0 || index >= parts.Length || parts[index] == null) return;
            parts[index].localRotation = restRot[index] * Quaternion.Euler(euler);
            parts[index].localPosition = restPos[index] + offset;
        }

        public void SetVisible(bool on)
        {
            visible = on;
            Refresh();
        }

        /// <summary>Hiding a part hides its child parts too.</summary>
        public void SetPartsVisible(bool on, params string[] partNames)
        {
            foreach (string n in partNames)
            {
                int i = PartIndex(n);
                if (i >= 0) hidden[i] = !on;
            }
            Refresh();
        }

        private void Refresh()
        {
            for (int r = 0; r < renderers.Length; r++)
            {
                if (renderers[r] == null) continue;
                bool show = visible;
                for (int p = owner[r]; show && p >= 0; p = parent[p]) show = !hidden[p];
                renderers[r].enabled = show;
            }
        }

        public void ApplyMaterials()
        {
            for (int r = 0; r < renderers.Length; r++)
            {
                if (renderers[r] == null) continue;
                string k = swapped.TryGetValue(keys[r], out var s) ? s : keys[r];
                renderers[r].sharedMaterial = overrides.TryGetValue(k, out var m) ? m : MobMaterials.Get(k);
            }
        }

        /// <summary>While on, renderers keyed a show b's material and those keyed b show a's.</summary>
        public void Swap(string a, string b, bool on = false)
        {
            if (on) { swapped[a] = b; swapped[b] = a; }
            else { swapped.Remove(a); swapped.Remove(b); }
            ApplyMaterials();
        }

        /// <summary>Renderers showing this key's material get the given one; null restores the palette material.</summary>
        public void Override(string key, Material material)
        {
            if (material != null) overrides[key] = material;
            else overrides.Remove(key);
            ApplyMaterials();
        }
    }
}
