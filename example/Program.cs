// The example: starts the game with the mod (see Game and World) and plays the player's part, one command a line
// from standard input, printing what the game would show. README.md lists the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Starts the game and prints what it shows before any command. Then it runs one trimmed,
        /// echoed command per nonblank input line until end of input or quit. At the end it removes
        /// the save folder the game wrote, and an IOException while removing it is ignored.
        /// </summary>
        public static void Main()
        {
            var game = new Game(Console.Out);
            game.Start();
            game.ShowNewText();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("> " + line.Trim());
                if (!Run(game, line)) break;
            }
            try { Directory.Delete(game.SaveFolder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Marks a mistake in the player's command. Run catches it, prints only its message and
        /// skips ShowNewText. Other exceptions are printed in full and then followed by the new
        /// text.
        /// </summary>
        private sealed class Bad : Exception { public Bad(string m) : base(m) { } }

        /// <summary>Runs one command; false on quit. An unknown command or a bad argument is said and skipped.</summary>
        public static bool Run(Game g, string line)
        {
            // RemoveEmptyEntries collapses runs of spaces, so a[0] is always the command word and
            // no word is ever empty. Key relies on this when it reads a[1][0].
            string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return true;
            // Rejoins the words from i onward with single spaces, for names that contain spaces:
            // "click Save  Game" gives Rest(1) = "Save Game". If there is no word at i, it throws
            // Bad instead of returning an empty string.
            string Rest(int i) => i < a.Length ? string.Join(" ", a, i, a.Length - i) : throw new Bad(a[0] + ": something is missing");
            var o = g.Out;
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            try
            {
                // Only the command word is lowercased; arguments keep their case.
                switch (a[0].ToLowerInvariant())
                {
                    case "quit": return false;
                    case "frames": g.Frames(Count(a, 1)); break;
                    // Here one minute is 60 frames, so "minutes 5" runs 300 frames.
                    case "minutes": g.Frames(Count(a, 1) * 60); break;
                    // Every command that changes the world runs at least one frame, so the game
                    // can react before the new text is shown.
                    case "at": Player.Local.transform.position = Vec(a); g.Frame(); break;
                    case "look": PlayerSingleton<PlayerCamera>.Instance.Camera.transform.LookAt(Vec(a)); g.Frame(); break;
                    case "key": g.Press(Key(a)); break;
                    case "hold": Input.SetKey(Key(a), true); g.Frame(); break;
                    case "release": Input.SetKey(Key(a), false); g.Frame(); break;
                    case "click": if (!g.Click(Rest(1))) o.WriteLine("nothing on screen says '" + Rest(1) + "'"); break;
                    // screen and scene only print, so they return before ShowNewText and run no
                    // frame. scene takes a whole number and uses 10 when none is given.
                    case "screen": g.PrintScreen(); return true;
                    case "scene": g.PrintScene(a.Length > 1 ? Count(a, 1) : 10f); return true;
                    case "pockets":
                        // Lists only the hotbar slots that hold something, and marks the equipped
                        // slot as in hand.
                        int shown = 0;
                        foreach (HotbarSlot s in inv.hotbarSlots)
                            if (s.ItemInstance != null) { shown++; o.WriteLine("  " + Describe(s.ItemInstance) + (s == inv.equippedSlot ? " (in hand)" : "")); }
                        if (shown == 0) o.WriteLine("  (empty pockets)");
                        return true;
                    case "give":
                    {
                        var item = Item(a);
                        // The amount is measured before and after adding, because the add reports
                        // nothing. With 3 already held and 10 given, an after of 8 means 5 went
                        // in, and the rest is reported as having no room.
                        int before = (int)inv.GetAmountOfItem(item.ID);
                        inv.AddItemToInventory(item);
                        int got = (int)inv.GetAmountOfItem(item.ID) - before;
                        o.WriteLine($"{got} x {item.Name} into the pockets" + (got < item.Quantity ? " (no room for the rest)" : ""));
                        g.Frame();
                        break;
                    }
                    case "equip":
                        if (!inv.Equip(Rest(1))) throw new Bad("no " + Rest(1) + " in the pockets");
                        o.WriteLine("holding " + Describe(inv.equippedSlot.ItemInstance));
                        g.Frame();
                        break;
                    // The bare form lists every shelf. It must stay above the unguarded "shelf"
                    // case, or it could never be chosen.
                    case "shelf" when a.Length == 1:
                        foreach (var sh in World.Shelves)
                        {
                            var parts = new List<string>();
                            foreach (ItemSlot s in sh.ItemSlots) if (s.ItemInstance != null) parts.Add(Describe(s.ItemInstance));
                            o.WriteLine("  " + sh.StorageEntityName + ": " + (parts.Count > 0 ? string.Join(", ", parts) : "empty"));
                        }
                        return true;
                    case "shelf":
                    {
                        var item = Item(a);
                        var sh = World.Shelves[0];
                        // The room is measured before inserting, because InsertItem returns
                        // nothing, and it is capped at the quantity given. For 15 units, room for
                        // 40 reports 15 and room for 12 reports 12. Items always go to the first
                        // shelf.
                        int fit = Math.Min(item.Quantity, sh.HowManyCanFit(item));
                        sh.InsertItem(item);
                        o.WriteLine($"{fit} x {item.Name} onto {sh.StorageEntityName}" + (fit < item.Quantity ? " (no room for the rest)" : ""));
                        g.Frame();
                        break;
                    }
                    case "consume":
                        // Consume is tried only for product ids. Any other id gets the same
                        // message as a product that isn't in the pockets.
                        if (Registry.GetItem<ProductDefinition>(Rest(1)) == null || !Player.Local.Consume(Rest(1))) throw new Bad("no product " + Rest(1) + " in the pockets");
                        o.WriteLine("took one " + Registry.GetItem(Rest(1)).Name);
                        g.Frame();
                        break;
                    case "sample":
                    {
                        // The last word is the product id and the words before it are the
                        // customer's name: "sample Margot Sinclair supernova" looks up "Margot
                        // Sinclair". The customer is found before anything is taken, so an unknown
                        // name leaves the pockets as they were.
                        if (a.Length < 3) throw new Bad("sample NAME ID");
                        var c = FindCustomer(string.Join(" ", a, 1, a.Length - 2));
                        if (Registry.GetItem<ProductDefinition>(a[^1]) == null || !(inv.TakeOne(a[^1]) is ProductItemInstance p))
                            throw new Bad("no product " + a[^1] + " in the pockets");
                        c.GiveSample(p);
                        o.WriteLine(c.NPC.FullName + " tries the " + p.Name);
                        g.Frame();
                        break;
                    }
                    case "deal":
                    {
                        var c = FindCustomer(Rest(1));
                        // A refused deal is printed, but the frame still runs.
                        if (!c.TryOfferDeal(false)) o.WriteLine(c.NPC.FullName + " offers no deal");
                        g.Frame();
                        break;
                    }
                    case "unlock":
                    {
                        NPC npc = null;
                        // Every NPC is scanned, but only the first match is kept.
                        foreach (NPC n in Object.FindObjectsOfType<NPC>()) if (npc == null && Named(n, Rest(1))) npc = n;
                        if (npc == null) throw new Bad("nobody called " + Rest(1));
                        npc.RelationData.Unlock();
                        o.WriteLine(npc.FullName + " unlocked");
                        g.Frame();
                        break;
                    }
                    case "phone" when a.Length == 2 && a[1].Equals("shop", StringComparison.OrdinalIgnoreCase):
                    {
                        Supplier sup = null;
                        // The first supplier found with anything in its online shop is used, so
                        // the order from FindObjectsOfType decides which one.
                        foreach (Supplier s in Object.FindObjectsOfType<Supplier>()) if (sup == null && s.OnlineShopItems.Count > 0) sup = s;
                        if (sup == null) throw new Bad("no supplier sells anything");
                        var items = new Il2CppSystem.Collections.Generic.List<ItemDefinition>();
                        var rows = new List<string>();
                        foreach (string id in sup.OnlineShopItems)
                        {
                            var d = Registry.GetItem(id);
                            // Ids without a registered definition are left out of both the phone's
                            // list and the printed rows.
                            if (d != null) { items.Add(d); rows.Add($"{d.Name} ${d.BasePurchasePrice:0.##}"); }
                        }
                        PlayerSingleton<PhoneShopInterface>.Instance.Open(sup.NPC.FullName, items);
                        // A supplier with no stash prints an empty place, because the null from ?.
                        // becomes nothing in the string.
                        o.WriteLine($"[phone] {sup.NPC.FullName} (order limit ${sup.GetDeadDropLimit():0}, stash {sup.Stash?.locationDescription}): {string.Join(", ", rows)}");
                        g.Frames(3);
                        break;
                    }
                    case "phone" when a.Length == 2 && a[1].Equals("products", StringComparison.OrdinalIgnoreCase):
                    {
                        var app = PlayerSingleton<ProductManagerApp>.Instance;
                        app.SetOpen(true);
                        g.Frame();
                        o.WriteLine("[phone] Product Manager:");
                        // Each entry shows whether ProductManager's listed set holds its product,
                        // and the name of its icon sprite or "none".
                        foreach (ProductEntry e in app.entries)
                            o.WriteLine($"  {e.Definition.Name} ({e.Definition.ID}): {(ProductManager.ListedProducts.Contains(e.Definition) ? "listed" : "not listed")}, picture {e.Icon?.sprite?.name ?? "none"}");
                        // The sections S1API adds for the mods' kinds of product.
                        foreach (var k in S1API.Products.ProductKind.All)
                            if (k.Metadata != null && k.Metadata.ShowInProductManager)
                                o.WriteLine($"  section {k.Metadata.DisplayName} (icon {k.Metadata.Icon?.name ?? "none"}): "
                                    + string.Join(", ", k.Products.ConvertAll(p => p.Name)));
                        break;
                    }
                    case "set":
                    {
                        // "set NAME" with no value passes an empty string. The length test comes
                        // first, so a bare "set" never reads a[1].
                        string value = a.Length > 2 ? Rest(2) : "";
                        if (a.Length < 2 || !MelonPreferences.SetFromText(a[1], value)) throw new Bad("no setting " + (a.Length > 1 ? a[1] : "") + " takes '" + value + "'");
                        o.WriteLine(a[1] + " = " + value);
                        g.Frame();
                        break;
                    }
                    case "save": Il2CppScheduleOne.Persistence.SaveManager.Instance.Save(); o.WriteLine("saved"); g.Frame(); break;
                    case "load": g.Reload(); o.WriteLine("saved, then loaded that save again"); break;
                    // An unknown command returns early, so no frame runs and no new text is shown.
                    default: o.WriteLine("unknown command: " + line.Trim()); return true;
                }
            }
            catch (Bad e) { o.WriteLine(e.Message); return true; }
            // As in the game, a failure in what the action set off is logged and play goes on.
            catch (Exception e) { o.WriteLine("[error] " + e); }
            // Reached after every command that did not return early, including ones whose action
            // threw, so text the game produced before a failure is still shown.
            g.ShowNewText();
            return true;
        }

        private static int Count(string[] a, int i)
        {
            // NumberStyles.None accepts digits only, so "-3", "+3", " 3" and "3.5" are all refused
            // and counts are never negative. A number too big for an int and a missing word also
            // end in Bad.
            if (i < a.Length && int.TryParse(a[i], NumberStyles.None, CultureInfo.InvariantCulture, out int n)) return n;
            throw new Bad(a[0] + ": a whole number, please");
        }

        private static Vector3 Vec(string[] a)
        {
            // Exactly three numbers must follow the command, or the first pass fails. They are
            // read with the invariant culture, so "1.5" means one and a half on any machine.
            var v = new float[3];
            for (int i = 0; i < 3; i++)
                if (a.Length != 4 || !float.TryParse(a[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) throw new Bad(a[0] + " X Y Z");
            return new Vector3(v[0], v[1], v[2]);
        }

        private static KeyCode Key(string[] a)
        {
            // Enum.TryParse also accepts numbers, so a word starting with a digit is refused
            // outright. Names match regardless of case ("space" gives Space), and IsDefined
            // refuses combined or unknown values.
            if (a.Length == 2 && !char.IsDigit(a[1][0]) && Enum.TryParse(a[1], true, out KeyCode k) && Enum.IsDefined(k)) return k;
            throw new Bad(a[0] + ": no key called " + (a.Length > 1 ? a[1] : "(nothing)"));
        }

        // ID N [QUALITY]: that many of an item, a product at that quality (by name or 0-4).
        private static ItemInstance Item(string[] a)
        {
            // Takes three or four words, as in "give nv_ions 5" or "give supernova 2 premium". A
            // count of 0 is refused, so every item made has at least one unit.
            if (a.Length < 3 || a.Length > 4) throw new Bad(a[0] + " ID N [QUALITY]");
            var def = Registry.GetItem(a[1]) ?? throw new Bad("no item " + a[1]);
            int n = Count(a, 2);
            if (n == 0) throw new Bad(a[0] + ": at least 1");
            var item = def.GetDefaultInstance(n);
            if (a.Length == 4)
            {
                // A quality is allowed only when the definition makes a product instance.
                if (!(item is ProductItemInstance p)) throw new Bad(def.Name + " has no quality");
                if (!Enum.TryParse(a[3], true, out EQuality q) || !Enum.IsDefined(q)) throw new Bad("no quality " + a[3]);
                p.Quality = q;
            }
            return item;
        }

        private static string Describe(ItemInstance i)
        {
            // Gives "Name (id) xN". A product adds its quality and, when packed, the packaging
            // name and its picture name or "none".
            string s = i.Name + " (" + i.ID + ") x" + i.Quantity;
            if (i is ProductItemInstance p) s += ", " + p.Quality + (p.AppliedPackaging != null ? ", packed in " + p.AppliedPackaging.Name + " (picture " + (p.Icon?.name ?? "none") + ")" : "");
            return s;
        }

        private static bool Named(NPC n, string name)
        {
            // Matches full name, first name or id, ignoring case. A null NPC never matches, so
            // callers can pass entries from lists that hold nulls.
            return n != null && (string.Equals(n.FullName, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(n.FirstName, name, StringComparison.OrdinalIgnoreCase) || string.Equals(n.ID, name, StringComparison.OrdinalIgnoreCase));
        }

        // A customer on the game's roster, by full name, first name or id.
        private static Customer FindCustomer(string name)
        {
            // The first matching customer on Customer.Locals is returned, and null entries are
            // skipped.
            foreach (Customer c in Il2CppScheduleOne.Economy.Customer.Locals) if (c != null && Named(c.NPC, name)) return c;
            throw new Bad("no customer called " + name);
        }
    }
}
