using System;
using UnityEngine;

namespace DordeTia
{
    /// <summary>One lab's content: its names, settings folder, stations, supplies, products, packaging and people.</summary>
    public class LabDef
    {
        public string Title, Folder, Prefix, Ns, Short, Template, KindName;
        public S1API.Products.DrugType Compat, InputType;
        public Color Accent;
        public S1API.Map.Region Region;
        public KeyCode DevKey;
        public int DevRow;
        public StationSpec[] Stations;
        public ItemDef[] Items;
        public ProductSpec[] Products;
        public PackSpec Pack;
        public PersonSpec Supplier;
        public PersonSpec[] Customers;
        public string SupplierIntro, StashText;
        // Dead-drop GUIDs: the stash, and the one saves from before it moved hold as "1".
        public string StashDrop, OldStashDrop;
        public Action<ProductSpec, GameObject> Decorate;

        public StationSpec Station(string id) { return Array.Find(Stations, s => Same(s.Id, id)); }
        public ItemDef Item(string id) { return Array.Find(Items, i => Same(i.Id, id)); }
        public ProductSpec Product(string key) { return Array.Find(Products, p => Same(p.Key, key)); }
        // A product of this lab: its id sits in the lab's namespace.
        public bool IsOurs(string productId)
        {
            return productId != null && productId.StartsWith(Ns + ":", StringComparison.OrdinalIgnoreCase);
        }

        private static bool Same(string a, string b) { return b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    public class StationSpec
    {
        public string Id, Name, Description, Model, Verb;
        public float Price;
        public Vector3 Box;                    // collider size, base on the floor
        public RecipeSpec[] Recipes;
        public string[] Spin, Bob, Slide;      // "part:axis:degrees per second", "part:distance:period"
        public string Lamp, Busy, Tray;        // part names
    }

    public class RecipeSpec
    {
        public string Name, Note;
        public InputSpec[] Inputs;
        public string OutProduct, OutItem;     // a product key, or an item id
        public int OutQty, Quality;
        public float Minutes;
    }

    public class InputSpec
    {
        public string Item, Product, Label;    // an item id, or a product key
        public bool AnyOfType;                 // any game product of Type (else the lab's InputType)
        public S1API.Products.DrugType? Type;
        public int Qty;
    }

    public class ItemDef
    {
        public string Id, Name, Description, Model;
        public float Price, Scale;
        public int Stack, IconCopies;
        public Color Color;
        public Color? Tint;
        public Vector3? IconTilt;
    }

    public class ProductSpec
    {
        public string Key, Id, Name, Description, Model;
        public float Price, Addictiveness, Scale, BagScale;
        public S1API.Properties.PropertyBase[] Properties;
        public S1API.Products.CustomProductDefinition Def;
        public bool Base, UnlistOnce;          // a base product is cooked with, and discovered unlisted
        public Color? Tint;
        public Vector3 Euler, IconEuler;
        public Vector3? BagEuler, JarEuler;
        public Vector3[] Baggie, Jar;          // where copies sit in a baggie and a jar
    }

    public class PackSpec
    {
        public string Id, Name, Description, Template, Model;   // Template: the game packaging it is cloned from
        public float Price;
        public Color Tint;
    }

    public class PersonSpec
    {
        public string Id, First, Last, Hello;
        public float Gender, Height, Weight;
        public Color Skin, HairCol, TopCol, BottomCol, ShoeCol, HeadCol, ChestCol, NeckCol;
        public string Hair, Face, Top, Bottom, Shoes, Head, Chest, Neck;
        public float MinSpend, MaxSpend, Affinity;
        public int MinOrders, MaxOrders, OrderTime;
        public S1API.GameTime.Day OrderDay;
        public S1API.Economy.CustomerStandard Standards;
        public S1API.Properties.PropertyBase[] Likes;
    }
}
