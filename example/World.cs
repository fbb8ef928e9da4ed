/*
 * Builds the game data the example plays on, replacing any earlier build. It makes item prefabs,
 * each with a box model, an ItemDrop carrying its shared data and a localized name, plus door
 * prefabs locked with those items and a workbench, all under an inactive holder. ObjectDB and
 * ZNetScene then get these lists, followed by the GUI and the local player. Each manager gets its
 * list while its object is inactive and is activated afterwards, so its Awake already sees the
 * list. DoorFor later searches the scene's prefab list for the door a key opens.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static ItemDrop.ItemData;

namespace Keychain.Example
{
    /// <summary>
    /// The game's data for the example: ObjectDB with its items, a scene with locked doors, a level-1
    /// workbench and the local player with an 8×4 bag.
    /// </summary>
    public static class World
    {
        /// <summary>
        /// Program's craft command compares a recipe's station with this name and its minimum level
        /// with StationLevel.
        /// </summary>
        public const string Station = "piece_workbench";
        public const int StationLevel = 1;
        /// <summary>A key of another dungeon mod, named in no setting; only its door knows it.</summary>
        public const string OtherModKey = "DM_VaultKey";

        /// <summary>Prefab, English name, type, weight, stack size, whether it may teleport, the mesh's length.</summary>
        private static readonly (string Prefab, string Name, ItemType Type, float Weight, int Stack, bool Teleport, float Length)[] Items =
        {
            ("SilverNecklace", "Silver necklace", ItemType.Misc, 0.5f, 1, true, 0.3f),
            ("Tin", "Tin", ItemType.Material, 1f, 30, true, 0.2f),
            ("LeatherScraps", "Leather scraps", ItemType.Material, 0.5f, 50, true, 0.2f),
            ("HardAntler", "Hard antler", ItemType.Material, 1f, 50, true, 0.4f),
            ("Wood", "Wood", ItemType.Material, 2f, 50, true, 0.6f),
            ("DvergrKeyFragment", "Sealbreaker fragment", ItemType.Material, 0.2f, 20, true, 0.2f),
            ("CryptKey", "Swamp key", ItemType.Misc, 0.1f, 10, true, 0.84f),
            ("DvergrKey", "Sealbreaker", ItemType.Misc, 0.5f, 10, false, 0.5f),
            ("HildirKey_forestcrypt", "Hildir's forest key", ItemType.Misc, 0.1f, 10, true, 0.5f),
            ("HildirKey_mountaincave", "Hildir's cave key", ItemType.Misc, 0.1f, 10, true, 0.5f),
            ("HildirKey_plainsfortress", "Hildir's fortress key", ItemType.Misc, 0.1f, 10, true, 0.5f),
            ("BloodGoldKey", "Bloodgold key", ItemType.Misc, 0.1f, 10, true, 0.6f),
            ("BOM_EikthyrKey", "Eikthyr mine key", ItemType.Misc, 0.1f, 10, true, 0.84f),
            ("BOM_BonemassKey", "Bonemass mine key", ItemType.Misc, 0.1f, 10, true, 0.84f),
            ("BOM_CrystalKey", "Crystal mine key", ItemType.Misc, 0.1f, 10, true, 0.84f),
            ("BOM_LavaKey", "Lava mine key", ItemType.Misc, 0.1f, 10, true, 0.84f),
            (OtherModKey, "Vault key", ItemType.Misc, 0.2f, 10, true, 0.7f),
        };

        /// <summary>Door prefab and the key it is locked with; the cave door sits on an inactive child.</summary>
        private static readonly (string Prefab, string Key)[] Doors =
        {
            ("crypt_door", "CryptKey"), ("dvergr_door", "DvergrKey"), ("cave_door", "HildirKey_mountaincave"), ("vault_door", OtherModKey)
        };

        /// <summary>
        /// Root of the current build; keeping it lets Build destroy the previous world first.
        /// </summary>
        private static GameObject _root;

        /// <summary>A new world in place of the last one, lacking the prefabs in <paramref name="without"/>.</summary>
        public static void Build(ICollection<string> without)
        {
            // Destroys the whole previous hierarchy at once, calling OnDestroy on the behaviours
            // that had awoken, before the new singletons are made.
            if (_root) Object.DestroyImmediate(_root);
            _root = new GameObject("World");
            var prefabs = new GameObject("prefabs");
            // While this holder is inactive, components added below it do not wake. A copy made by
            // Instantiate has no parent and is itself active, so it does wake.
            prefabs.SetActive(false);
            prefabs.transform.SetParent(_root.transform, false);
            var material = new Material(Shader.Find("Standard")) { color = new Color(0.6f, 0.6f, 0.65f) };

            var items = new List<GameObject>();
            // Items named in without are never made, so nothing else in the build can find them,
            // the doors' keys included.
            foreach (var (prefab, name, type, weight, stack, teleport, length) in Items.Where(i => !without.Contains(i.Prefab)))
            {
                var go = Child(prefabs, prefab);
                // The necklace's model hangs under an extra attach child, as
                // SilverNecklace/attach/model, where every other item has Prefab/model.
                var model = Child(prefab == "SilverNecklace" ? Child(go, "attach") : go, "model");
                model.AddComponent<MeshFilter>().sharedMesh = Box(length);
                model.AddComponent<MeshRenderer>().sharedMaterial = material;
                // The shared name is a localization token, such as $item_tin for Tin, and the word
                // registered next maps item_tin, without the dollar sign, to Tin.
                go.AddComponent<ItemDrop>().m_itemData.m_shared = new SharedData
                {
                    m_name = "$item_" + prefab.ToLowerInvariant(), m_itemType = type, m_weight = weight,
                    m_maxStackSize = stack, m_teleportable = teleport
                };
                Localization.instance.AddWord("item_" + prefab.ToLowerInvariant(), name);
                items.Add(go);
            }

            var db = Child(_root, "ObjectDB");
            db.SetActive(false);
            // The component is added while its object is inactive, and the list is set before
            // SetActive(true) wakes it.
            db.AddComponent<ObjectDB>().m_items = items;
            db.SetActive(true);

            var doors = new List<GameObject>();
            foreach (var (prefab, key) in Doors)
            {
                var go = Child(prefabs, prefab);
                var holder = prefab == "cave_door" ? Child(go, "door") : go;
                // Only the cave door's Door sits on an inactive child named door. Every other
                // holder is the prefab itself and stays active, so DoorFor must include inactive
                // objects in its search.
                holder.SetActive(holder == go);
                var keyPrefab = items.Find(i => i.name == key);
                // A key left out by without leaves the door with no key item, and DoorFor then
                // never finds that door.
                holder.AddComponent<Door>().m_keyItem = keyPrefab ? keyPrefab.GetComponent<ItemDrop>() : null;
                doors.Add(go);
            }
            doors.Add(Child(prefabs, Station));

            var scene = Child(_root, "ZNetScene");
            scene.SetActive(false);
            scene.AddComponent<ZNetScene>().m_prefabs = doors;
            scene.SetActive(true);

            Child(_root, "InventoryGui").AddComponent<InventoryGui>();
            Child(_root, "Player").AddComponent<Player>();
        }

        /// <summary>The door locked with <paramref name="key"/>, or null.</summary>
        public static Door DoorFor(string key) =>
            ZNetScene.instance.m_prefabs.SelectMany(p => p.GetComponentsInChildren<Door>(true))
                .FirstOrDefault(d => d.m_keyItem && d.m_keyItem.name == key);

        private static GameObject Child(GameObject parent, string name)
        {
            // New children keep their local placement and start active.
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>A thin box as long as the item, along z.</summary>
        private static Mesh Box(float length)
        {
            var v = new List<Vector3>();
            // Bit 0 of the corner index picks x = ±0.04, bit 1 picks y = ±0.01 and bit 2 picks z =
            // ±length/2. For length 0.84, z spans -0.42 to 0.42.
            for (var c = 0; c < 8; c++)
                v.Add(new Vector3((c & 1) == 0 ? -0.04f : 0.04f, (c & 2) == 0 ? -0.01f : 0.01f, ((c & 4) == 0 ? -0.5f : 0.5f) * length));
            var mesh = new Mesh { name = "box", vertices = v.ToArray() };
            // Only vertices and bounds are set. With length 0.84 the bounds measure 0.08 × 0.02 ×
            // 0.84, centred at the origin.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
