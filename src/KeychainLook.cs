using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Keychain
{
    /// <summary>The ring - a torus, with the keys hanging off the lower rim.</summary>
    internal static class KeychainLook
    {
        /// <summary>
        /// At most this many keys are drawn; the rest are stored but not shown.
        /// </summary>
        internal const int MaxShown = 5;

        /// <summary>Where a key hangs from, how it lines up and how long it is - measured off the meshes.</summary>
        private struct Hang
        {
            public Vector3 Point, Up, Normal;
            /// <summary>Longest side; the ring grows for longer keys.</summary>
            public float Length;
            public Hang(Vector3 point, Vector3 up, Vector3 normal, float length) =>
                (Point, Up, Normal, Length) = (point, up, normal, length);
        }

        /// <summary>
        /// Where each key hangs and which way it lines up - measured off the key's own meshes.
        /// Anything not listed is guessed from its mesh bounds.
        /// </summary>
        private static readonly Dictionary<string, Hang> Known = new Dictionary<string, Hang>
        {
            { "CryptKey",              new Hang(new Vector3(-0.0147f, 0.0200f, 0.3763f), new Vector3(0.0231f, 0.0000f,  0.9997f), new Vector3(0, -1, 0),       0.836f) },
            { "HildirKey_forestcrypt", new Hang(new Vector3( 0.0027f, 0,      -0.2629f),  new Vector3(0.0845f, 0, -0.9964f),     new Vector3(0,  1, 0),       0.506f) },
            { "HildirKey_mountaincave",new Hang(new Vector3( 0.0027f, 0,      -0.2629f),  new Vector3(0.0845f, 0, -0.9964f),     new Vector3(0,  1, 0),       0.506f) },
            { "HildirKey_plainsfortress", new Hang(new Vector3(0.0027f, 0,    -0.2629f),  new Vector3(0.0845f, 0, -0.9964f),     new Vector3(0,  1, 0),       0.506f) },
            { "BloodGoldKey",          new Hang(new Vector3(-0.0052f,-0.0004f, 0.2486f),  new Vector3(0.0096f,-0.0006f, 1.0000f), new Vector3(0.0004f, -1, -0.0007f), 0.602f) },
            { "BOM_EikthyrKey",        new Hang(new Vector3(-0.0147f, 0.0300f, 0.3763f),  new Vector3(0.0231f, 0.0000f,  0.9997f), new Vector3(0, -1, 0),       0.836f) },
            { "BOM_BonemassKey",       new Hang(new Vector3(-0.0147f, 0.0300f, 0.3763f),  new Vector3(0.0231f, 0.0000f,  0.9997f), new Vector3(0, -1, 0),       0.836f) },
            { "BOM_CrystalKey",        new Hang(new Vector3(-0.0147f, 0.0300f, 0.3763f),  new Vector3(0.0231f, 0.0000f,  0.9997f), new Vector3(0, -1, 0),       0.836f) },
            { "BOM_LavaKey",           new Hang(new Vector3(-0.0147f, 0.0300f, 0.3763f),  new Vector3(0.0231f, 0.0000f,  0.9997f), new Vector3(0, -1, 0),       0.836f) },
        };

        internal const string ModelNode = "keychain_model";
        private static readonly Dictionary<long, Mesh> Tori = new Dictionary<long, Mesh>();
        private static Material _ringMat;

        /// <summary>Builds the ring with its keys, under <paramref name="parent"/>.</summary>
        internal static void Build(Transform parent, IList<string> keyPrefabs)
        {
            var keys = new List<(GameObject go, Hang hang)>();
            if (ObjectDB.instance && keyPrefabs != null)
                foreach (string prefab in keyPrefabs)
                {
                    // Only keys that resolve in ObjectDB count toward the cap; unknown prefab
                    // names are skipped.
                    if (keys.Count >= MaxShown) break;
                    GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                    if (go) keys.Add((go, Known.TryGetValue(prefab, out Hang h) ? h : Guess(go)));
                }

            // The scale is at least 0.6 and grows to the longest key. The ring's radius is
            // r = 0.3 × scale. A 0.836 key gives r ≈ 0.251 and tube ≈ 0.021.
            float scale = 0.6f;
            foreach (var k in keys) scale = Mathf.Max(scale, k.hang.Length);
            float r = 0.3f * scale;
            float tube = 0.025f * scale;
            float tilt = keys.Count == 0 ? 25f : 58f; // shallower tilt while empty
            var orient = Quaternion.Euler(0f, tilt, 0f);
            // The ring centre sits r above the origin, so the bottom of the ring's centre line
            // passes through the parent origin.
            var ringCenter = new Vector3(0f, r, 0f);

            var ring = new GameObject("ring");
            ring.transform.SetParent(parent, false);
            ring.transform.localPosition = ringCenter;
            ring.transform.localRotation = orient;
            ring.AddComponent<MeshFilter>().sharedMesh = Torus(r, tube);
            ring.AddComponent<MeshRenderer>().sharedMaterial = RingMaterial();

            int n = keys.Count;
            // Half-width of the fan of keys along the rim; five or more keys use 54°. With no keys
            // the loop below never runs.
            float spread = n switch { 1 => 0f, 2 => 18f, 3 => 28f, 4 => 42f, _ => 54f } * Mathf.Deg2Rad;
            for (int i = 0; i < n; i++)
            {
                var (prefab, hang) = keys[i];
                // Spaces keys evenly from -spread to +spread, e.g. three keys hang at -28°, 0° and
                // 28°.
                float angle = n == 1 ? 0f : -spread + 2f * spread * i / (n - 1);
                Vector3 hangPoint = orient * new Vector3(r * Mathf.Sin(angle), -r * Mathf.Cos(angle), 0f) + ringCenter;
                // Turns the key so its measured Normal faces +Z and its Up faces +Y.
                var lineUp = Quaternion.Inverse(Quaternion.LookRotation(hang.Normal, hang.Up));
                // Rolls each key by 0.6 of its rim angle, so outer keys lean outward.
                var turn = Quaternion.AngleAxis(angle * 0.6f * Mathf.Rad2Deg, Vector3.forward);
                Quaternion rot = turn * lineUp;
                var holder = new GameObject(prefab.name);
                holder.transform.SetParent(parent, false);
                holder.transform.localRotation = rot;
                // Offsets the holder so the key's own hang point lands exactly on the rim point.
                holder.transform.localPosition = hangPoint - rot * hang.Point;
                CopyMeshes(prefab, holder.transform);
            }
        }

        /// <summary>Copies the visible mesh renderers of a prefab under <paramref name="target"/>.</summary>
        private static void CopyMeshes(GameObject prefab, Transform target)
        {
            Transform root = prefab.transform;
            foreach (MeshRenderer r in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Skips renderers that are disabled or sit under an inactive object in the prefab.
                if (!ActiveInPrefab(r.transform, root) || !r.enabled) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (!mf || !mf.sharedMesh) continue;
                // Placed relative to the key's root, the same space the hang point is measured in.
                Matrix4x4 p = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                var piece = new GameObject(r.name);
                piece.transform.SetParent(target, false);
                piece.transform.localPosition = p.GetColumn(3);
                piece.transform.localRotation = p.rotation;
                piece.transform.localScale = p.lossyScale;
                piece.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                piece.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            }
        }

        private static bool ActiveInPrefab(Transform t, Transform root)
        {
            // Stops before the root, so the root's own active flag is ignored.
            for (; t && t != root; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>
        /// For keys not in the table: the bounding box of the meshes in the key's own space.
        /// Up runs along the longest side, normal along the shortest, and the hang point sits near the top end.
        /// No mesh - origin, straight up, facing forward.
        /// </summary>
        private static Hang Guess(GameObject prefab)
        {
            Transform root = prefab.transform;
            bool any = false;
            Bounds box = default;
            foreach (MeshRenderer r in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (!mf || !mf.sharedMesh || !ActiveInPrefab(r.transform, root)) continue;
                Matrix4x4 local = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                Bounds b = mf.sharedMesh.bounds;
                // All eight corners are transformed because a rotated box's extremes can lie at
                // any corner.
                for (int c = 0; c < 8; c++)
                {
                    var corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    Vector3 p = local.MultiplyPoint3x4(corner);
                    // The first corner seeds the box; starting from the default Bounds would
                    // wrongly include the origin.
                    if (!any) { box = new Bounds(p, Vector3.zero); any = true; }
                    else box.Encapsulate(p);
                }
            }
            // The fallback length equals the minimum scale, so a meshless key never enlarges the ring.
            if (!any) return new Hang(Vector3.zero, Vector3.up, Vector3.forward, 0.6f);

            Vector3 size = box.size;
            // Index of the longest axis; ties go to the lower axis.
            int hi = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            int lo = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
            // When all sides are equal, both indices are 0, so the normal is moved to the next
            // axis.
            if (lo == hi) lo = (hi + 1) % 3;
            var up = Vector3.zero; up[hi] = 1f;
            var normal = Vector3.zero; normal[lo] = 1f;
            // The hang point is 85% of the way from the centre to the top end, e.g. 0.2125 above
            // the centre for a 0.5 long key.
            return new Hang(box.center + up * (size[hi] * 0.5f * 0.85f), up, normal, size[hi]);
        }

        /// <summary>Strips the necklace's own renderers and puts an empty ring in their place.</summary>
        internal static void SetUpPrefab(GameObject prefab)
        {
            // Destroyed immediately, so the prefab is stripped before any copy of it is made.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                if (r is MeshRenderer || r is SkinnedMeshRenderer)
                    UnityEngine.Object.DestroyImmediate(r);
            Transform attach = prefab.transform.Find("attach") ?? prefab.transform;
            var container = new GameObject(ModelNode);
            container.transform.SetParent(attach, false);
            container.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            container.transform.localPosition = new Vector3(0f, 0.03f, 0.12f);
            // The prefab carries only an empty ring; keys are drawn per dropped instance by
            // Rebuild.
            Build(container.transform, null);
        }

        /// <summary>Redraws the model for <paramref name="keys"/>, replacing whatever it held.</summary>
        private static void Rebuild(Transform model, IList<string> keys)
        {
            // Destroy is deferred, so the old children linger until the frame ends. New ones are
            // built at the same time.
            for (int i = model.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(model.GetChild(i).gameObject);
            Build(model, keys);
        }

        /// <summary>Borrows the material of a vanilla metal item; a plain grey one if none is found.</summary>
        private static Material RingMaterial()
        {
            // Only a donor material is cached. The grey fallback is rebuilt on every call until a
            // donor turns up.
            if (_ringMat) return _ringMat;
            foreach (string donor in new[] { "Tin", "SilverNecklace" })
            {
                GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(donor) : null;
                go = go ?? PrefabManager.Cache.GetPrefab<GameObject>(donor);
                var mr = go ? go.GetComponentInChildren<MeshRenderer>(true) : null;
                if (mr && mr.sharedMaterial) return _ringMat = mr.sharedMaterial;
            }
            return new Material(Shader.Find("Standard")) { color = new Color(0.765f, 0.765f, 0.765f) };
        }

        /// <summary>A torus of ring radius <paramref name="R"/> and tube radius <paramref name="r"/>, cached by size.</summary>
        private static Mesh Torus(float R, float r)
        {
            // Radii are rounded to 0.0001 and packed, e.g. R 0.18, r 0.015 gives 180000150.
            long key = (long)Math.Round(R * 10000f) * 100000L + (long)Math.Round(r * 10000f);
            // A cached mesh that has been destroyed is rebuilt.
            if (Tori.TryGetValue(key, out Mesh existing) && existing)
                return existing;

            const int ring = 48, seg = 12;
            // One extra row and column duplicate the seam vertices, so the UVs can run to their
            // end value instead of wrapping back to 0.
            var v = new Vector3[(ring + 1) * (seg + 1)];
            var n = new Vector3[v.Length];
            var uv = new Vector2[v.Length];
            for (int i = 0; i <= ring; i++)
            {
                float a = i / (float)ring * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                for (int j = 0; j <= seg; j++)
                {
                    float b = j / (float)seg * Mathf.PI * 2f;
                    // The ring lies in the XY plane, and each tube circle turns between the rim
                    // direction and +Z.
                    var outward = dir * Mathf.Cos(b) + Vector3.forward * Mathf.Sin(b);
                    int k = i * (seg + 1) + j;
                    v[k] = dir * R + outward * r;
                    n[k] = outward;
                    uv[k] = new Vector2(i / (float)ring * 4f, j / (float)seg);
                }
            }
            var tris = new List<int>(ring * seg * 6);
            for (int i = 0; i < ring; i++)
                for (int j = 0; j < seg; j++)
                {
                    int a = i * (seg + 1) + j, b = a + seg + 1;
                    tris.AddRange(new[] { a, b, a + 1, b, b + 1, a + 1 });
                }

            var mesh = new Mesh { name = "keychain_ring", vertices = v, normals = n, uv = uv, triangles = tris.ToArray() };
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return Tori[key] = mesh;
        }

        /// <summary>A dropped keychain shows the keys it holds.</summary>
        [HarmonyPatch(typeof(ItemDrop), "Start")]
        private static class DroppedPatch
        {
            private static void Postfix(ItemDrop __instance)
            {
                // An empty keychain keeps the prefab's empty ring.
                if (!KeychainItem.IsKeychain(__instance.m_itemData)) return;
                List<string> shown = KeychainStore.ShownKeys(__instance.m_itemData);
                if (shown == null || shown.Count == 0) return;
                foreach (Transform t in __instance.GetComponentsInChildren<Transform>(true))
                    if (t.name == ModelNode) { Rebuild(t, shown); break; }
            }
        }
    }
}
