using DordeTia;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(SupernovaMod.SupernovaCore), "Supernova", "1.0.0", "EldeLio")]

namespace SupernovaMod
{
    /// <summary>The mod: the Supernova lab, its glow and its starstruck effect.</summary>
    public class SupernovaCore : MelonMod
    {
        // Each product's colour, in kind order: supernova, red-giant, pulsar, black-hole.
        public static readonly Color NovaGlow = new Color(1f, 0.82f, 0.45f);
        public static readonly Color EmberGlow = new Color(1f, 0.4f, 0.16f);
        public static readonly Color PulseGlow = new Color(0.35f, 0.75f, 1f);
        public static readonly Color DarkGlow = new Color(0.5f, 0.22f, 0.9f);
        public static MelonPreferences_Entry<bool> StarstruckPref;

        public override void OnInitializeMelon()
        {
            LabDef def = Content.Lab();
            var harmony = new HarmonyLib.Harmony("EldeLio.Supernova");
            LabHost.Init(this, def, harmony);
            // LabHost.Init has made the lab's settings category.
            StarstruckPref = MelonPreferences.GetCategory(def.Folder).CreateEntry("Starstruck", true, "Starstruck",
                "Stars around you and a glow at the edges of the screen while one of Supernova's products is in effect (off: none).");
            Glow.Init();
            Starstruck.Init(harmony);
        }

        public override void OnUpdate()
        {
            LabHost.Update();
            Glow.Update();
            Moments.Update();
            Clients.Update();
            Starstruck.Update();
        }

        public override void OnGUI()
        {
            LabHost.OnGUI();
            Starstruck.OnGUI();
        }
    }

    // The supplier and the customers, built by S1API from the lab's definition.
    public sealed class VesperNpc : LabSupplierNpc { }
    public sealed class MargotNpc : LabCustomerNpc { protected override int Index => 0; }
    public sealed class QuentinNpc : LabCustomerNpc { protected override int Index => 1; }
    public sealed class DamonNpc : LabCustomerNpc { protected override int Index => 2; }
    public sealed class InesNpc : LabCustomerNpc { protected override int Index => 3; }
}
