/*
 * Runs the example as a console session. The arguments choose whether the extended-inventory
 * plugin is loaded and which prefabs the world lacks. Plugins are loaded and get their own frame
 * before World.Build makes the game objects, and a second frame starts those objects. Each typed
 * line goes to Run, which acts through the singletons World.Build leaves behind (the local player,
 * its inventory and InventoryGui) and prints the results. A frame runs after every command, and
 * the messages MessageHud gathered are printed and cleared. At the end the loader object is
 * destroyed, so the plugins get OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AzuExtendedPlayerInventory;
using UnityEngine;
using static ItemDrop;

namespace Keychain.Example
{
    /// <summary>
    /// The host's part: BepInEx loads the plugin into the game (Awake, Start, Update each frame,
    /// OnDestroy at quit), and a player types one command a line.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "commands: bag | box | give PREFAB [N] | pickup PREFAB [N] | craft PREFAB | use X,Y | move bag|box X,Y bag|box X,Y"
            + " | door PREFAB | offer PREFAB N | teleport | tooltip X,Y | weight | drop X,Y | save FILE | load FILE | quit";

        /// <summary>
        /// Returns 2 after printing the usage line for any argument it does not know, and 0 once
        /// input ends or a quit line is read.
        /// </summary>
        public static int Main(string[] args)
        {
            var without = new List<string>();
            var azuepi = false;
            // Arguments are read left to right. --without takes the next argument and splits it on
            // commas, so --without Wood,Tin leaves out both. A --without given last, with nothing
            // after it, falls to the usage line.
            for (var i = 0; i < args.Length; i++)
                if (args[i] == "--azuepi") azuepi = true;
                else if (args[i] == "--without" && i + 1 < args.Length) without.AddRange(args[++i].Split(','));
                else
                {
                    Console.WriteLine("usage: dotnet run --project example [-- [--azuepi] [--without PREFAB[,PREFAB]]]");
                    return 2;
                }

            // Plugins come before the world, so their Awake and Start run in LoadPlugins' own
            // frame, while no ObjectDB, player or GUI exists yet.
            var loader = LoadPlugins(azuepi);
            World.Build(without);
            // Starts the behaviours World.Build created, before the first command is read.
            MonoBehaviour.RunFrame();
            Console.WriteLine(Usage);
            // The line is trimmed only for the quit test, so " quit " also ends the session; end
            // of input ends it too.
            for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
            {
                // RemoveEmptyEntries lets several spaces separate words. Any FormatException from
                // the parsing helpers or from Run's default case prints the usage line, and the
                // session goes on.
                try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
                catch (FormatException) { Console.WriteLine(Usage); }
                // A frame runs after every command, even a rejected one, so Update and the
                // deferred destroys have run before the messages are read.
                MonoBehaviour.RunFrame();
                foreach (var m in MessageHud.m_shown) Console.WriteLine("message: " + m);
                // Cleared so that each message is printed once.
                MessageHud.m_shown.Clear();
            }

            // Destroying the loader destroys its plugin components, which calls OnDestroy on each
            // one that has awoken.
            UnityEngine.Object.DestroyImmediate(loader);
            return 0;
        }

        /// <summary>As BepInEx loads plugins, the soft dependency first; Start runs on the first frame.</summary>
        public static GameObject LoadPlugins(bool azuepi)
        {
            var loader = new GameObject("BepInEx_Manager");
            // The soft dependency is added first, so its Awake runs before Plugin's. It also holds
            // the earlier place in the behaviour list, so its Start runs first in the frame below.
            if (azuepi) loader.AddComponent<AzuExtendedPlayerInventoryPlugin>();
            loader.AddComponent<Plugin>();
            MonoBehaviour.RunFrame();
            return loader;
        }

        private static void Run(string[] a)
        {
            // These objects come from World.Build, which must have run before any command.
            var me = Player.m_localPlayer;
            var bag = me.GetInventory();
            var gui = InventoryGui.instance;
            // An empty line gives null, which only the default case takes, so it prints the usage
            // line. A known word with the wrong number of words also falls to default.
            switch (a.FirstOrDefault())
            {
                case "bag":
                    Print(bag);
                    break;
                case "box":
                    if (gui.IsContainerOpen()) Print(gui.m_containerGrid.GetInventory());
                    else Console.WriteLine("no keychain is open");
                    break;
                case "give" when a.Length is 2 or 3:
                    // The count is split into stacks no larger than the item's maximum. With a
                    // maximum of 50, give Wood 120 adds 50, 50 and 20, each in its own AddItem
                    // call, and each one that fails prints its own message.
                    var given = Prefab(a[1]).m_itemData;
                    for (var n = Count(a); n > 0; n -= given.m_shared.m_maxStackSize)
                    {
                        var item = given.Clone();
                        item.m_stack = Math.Min(n, given.m_shared.m_maxStackSize);
                        if (!bag.AddItem(item)) Console.WriteLine("the bag is full");
                    }
                    break;
                case "pickup" when a.Length is 2 or 3:
                    // A new world instance of the prefab, with the typed count as its stack, is
                    // handed to Player.Pickup, whose result picks the message.
                    var go = UnityEngine.Object.Instantiate(Prefab(a[1]).gameObject);
                    go.GetComponent<ItemDrop>().m_itemData.m_stack = Count(a);
                    Console.WriteLine(me.Pickup(go) ? $"picked up {a[1]}" : "the bag is full");
                    break;
                case "craft" when a.Length == 2:
                    Craft(bag, a[1]);
                    break;
                case "use" when a.Length == 2:
                    me.UseItem(bag, At(bag, a[1]), true);
                    break;
                case "move" when a.Length == 5:
                    // If this inventory is null, At below throws FormatException and the usage
                    // line is shown.
                    var from = Grid(gui, a[1]).GetInventory();
                    var to = Grid(gui, a[3]);
                    var what = At(from, a[2]);
                    // The whole stack of the item at the first position is offered to the target
                    // grid at the second position. A target grid with no inventory prints "not
                    // moved" without trying.
                    Console.WriteLine(to.GetInventory() != null && to.DropItem(from, what, what.m_stack, Pos(a[4])) ? "moved" : "not moved");
                    break;
                case "door" when a.Length == 2:
                    // The argument names a key prefab, and the door is found by the key that locks
                    // it: door CryptKey finds crypt_door. A key that no door uses prints the usage
                    // line.
                    var door = World.DoorFor(a[1]) ?? throw new FormatException();
                    Console.WriteLine(door.Interact(me) ? "the door opens" : "the door is locked");
                    break;
                case "offer" when a.Length == 3:
                    var name = Prefab(a[1]).m_itemData.m_shared.m_name;
                    // Only whether any of the item is held is checked. The typed count goes to
                    // RemoveItem as it is, and the message repeats it.
                    if (!bag.HaveItem(name)) Console.WriteLine("you have none");
                    else
                    {
                        bag.RemoveItem(name, Count(a));
                        Console.WriteLine($"the altar takes {a[2]} {a[1]}");
                    }
                    break;
                case "teleport":
                    Console.WriteLine(bag.IsTeleportable(false) ? "the portal lets you through" : "the portal refuses what you carry");
                    break;
                case "tooltip" when a.Length == 2:
                    var tip = At(bag, a[1]);
                    Console.WriteLine(ItemData.GetTooltip(tip, tip.m_quality, false, 1f, tip.m_stack, true));
                    break;
                case "weight":
                    Console.WriteLine($"weight {bag.GetTotalWeight():0.0}");
                    break;
                case "drop" when a.Length == 2:
                    Drop(bag, At(bag, a[1]));
                    break;
                case "save" when a.Length == 2:
                    var pkg = new ZPackage();
                    // save writes the package's bytes unchanged, and load reads a file of that
                    // same form back into the bag.
                    bag.Save(pkg);
                    File.WriteAllBytes(a[1], pkg.GetArray());
                    Console.WriteLine("saved");
                    break;
                case "load" when a.Length == 2:
                    bag.Load(new ZPackage(File.ReadAllBytes(a[1])));
                    Console.WriteLine("loaded");
                    break;
                default:
                    throw new FormatException();
            }
        }

        private static void Print(Inventory inv)
        {
            // Sorted by row first, then by column, so an item at 2,0 is listed before one at 0,1.
            var items = inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
            if (items.Count == 0) Console.WriteLine("empty");
            foreach (var i in items)
                Console.WriteLine($"{i.m_gridPos.x},{i.m_gridPos.y} {i.m_dropPrefab.name} x{i.m_stack}{(i.m_equipped ? " worn" : "")}");
        }

        /// <summary>At the workbench: the station and its level are checked, then the resources.</summary>
        private static void Craft(Inventory bag, string prefab)
        {
            // The first recipe whose result prefab has the typed name is used.
            var recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item.name == prefab);
            // When a recipe is found, its station must equal World.Station exactly and its minimum
            // level must be at most World.StationLevel, which is 1.
            if (recipe == null) Console.WriteLine($"no recipe makes {prefab}");
            else if (recipe.m_craftingStation != World.Station || recipe.m_minStationLevel > World.StationLevel)
                Console.WriteLine($"needs {recipe.m_craftingStation} level {recipe.m_minStationLevel}");
            else
            {
                // Every short resource is gathered before anything is taken, so a refused craft
                // removes nothing. For example, needing 2 Tin with 1 held lists "2 Tin".
                var missing = recipe.m_resources.Where(r => bag.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)
                    .Select(r => $"{r.m_amount} {r.m_resItem.name}").ToList();
                if (missing.Count > 0)
                {
                    Console.WriteLine("missing: " + string.Join(", ", missing));
                    return;
                }

                // Resources are taken by their shared name before the result is added.
                foreach (var r in recipe.m_resources) bag.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
                var item = recipe.m_item.m_itemData.Clone();
                // The result is a clone of the prefab's ItemData, with the recipe's amount as its
                // stack.
                item.m_stack = recipe.m_amount;
                Console.WriteLine(bag.AddItem(item) ? $"crafted {prefab}" : "the bag is full");
            }
        }

        /// <summary>The item is let go into the world; its model is shown once it has started.</summary>
        private static void Drop(Inventory bag, ItemData item)
        {
            // The same ItemData object leaves the bag and becomes the dropped instance's data, so
            // its stack and quality go with it.
            bag.RemoveItem(item);
            var go = UnityEngine.Object.Instantiate(item.m_dropPrefab);
            go.GetComponent<ItemDrop>().m_itemData = item;
            // This frame runs the new instance's Start, so the printed hierarchy is the one Start
            // leaves behind.
            MonoBehaviour.RunFrame();
            Show(go.transform, 0);
        }

        private static void Show(Transform t, int depth)
        {
            // Two spaces per depth, then the name and the world position.
            Console.WriteLine($"{new string(' ', 2 * depth)}{t.name} {t.position}");
            for (var i = 0; i < t.childCount; i++) Show(t.GetChild(i), depth + 1);
        }

        private static ItemDrop Prefab(string name)
        {
            var go = ObjectDB.instance.GetItemPrefab(name);
            // An unknown prefab name throws FormatException, which Main answers with the usage
            // line.
            return go ? go.GetComponent<ItemDrop>() : throw new FormatException();
        }

        /// <summary>
        /// With no third word the count is 1, and a positive number gives itself. A 0, a -3 or a
        /// word that is not a number throws FormatException.
        /// </summary>
        private static int Count(string[] a) => a.Length > 2 && int.TryParse(a[2], out var n) && n > 0 ? n : a.Length > 2 ? throw new FormatException() : 1;

        private static Vector2i Pos(string s)
        {
            var p = s.Split(',');
            // "3,1" gives (3, 1), while "3", "3,1,2" or "a,1" throw FormatException.
            return p.Length == 2 && int.TryParse(p[0], out var x) && int.TryParse(p[1], out var y) ? new Vector2i(x, y) : throw new FormatException();
        }

        private static ItemData At(Inventory inv, string s)
        {
            var p = Pos(s);
            // A null inventory or an empty cell throws, so a command aimed at an empty spot prints
            // the usage line.
            return inv?.GetItemAt(p.x, p.y) ?? throw new FormatException();
        }

        private static InventoryGrid Grid(InventoryGui gui, string which) =>
            which == "bag" ? gui.m_playerGrid : which == "box" ? gui.m_containerGrid : throw new FormatException();
    }
}
