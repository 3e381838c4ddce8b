using System;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI;
using S1API.Entities;
using ZenroLix;
using Object = UnityEngine.Object;

namespace DordeTia
{
    // S1API's NPC.RefreshMessagingIcons gets a postfix that hands each
    // character's conversation to Guard, which checks the contact card
    // (sender, name, NPC id and icon fields) behind it.
    internal static partial class SenderFix
    {
        /// <summary>
        /// The Harmony id doubles as a session-wide marker: HasAnyPatches on it is what makes every
        /// later Init call do nothing.
        /// </summary>
        private const string HarmonyId = "EldeLio.SenderFix";

        /// <summary>
        /// Native field handles, resolved once in Init. The patch is only reached when all four are
        /// non-zero.
        /// </summary>
        private static IntPtr _fSender, _fName, _fId, _fIcon;
        private static FieldInfo _s1npc;
        private static bool _checked, _ok, _warned;

        public static void Init(string by)
        {
            try
            {
                // First lab to call this in this session wins; every later one
                // (and itself on a rerun) no-ops via HasAnyPatches below.
                if (HarmonyLib.Harmony.HasAnyPatches(HarmonyId)) return;
                var refresh = AccessTools.Method(typeof(S1API.Entities.NPC), "RefreshMessagingIcons");
                _s1npc = AccessTools.Field(typeof(S1API.Entities.NPC), "S1NPC");
                var convoClass = Il2CppClassPointerStore<MSGConversation>.NativeClassPtr;
                var cardClass = Il2CppClassPointerStore<MessageContactInfo>.NativeClassPtr;
                // If any lookup fails, Init returns before patching, with no postfix and no log
                // line.
                if (refresh == null || _s1npc == null || convoClass == IntPtr.Zero || cardClass == IntPtr.Zero) return;
                _fSender = IL2CPP.GetIl2CppField(convoClass, "_sender");
                _fName   = IL2CPP.GetIl2CppField(cardClass, "_name");
                _fId     = IL2CPP.GetIl2CppField(cardClass, "_npcId");
                _fIcon   = IL2CPP.GetIl2CppField(cardClass, "_icon");
                if (_fSender == IntPtr.Zero || _fName == IntPtr.Zero || _fId == IntPtr.Zero || _fIcon == IntPtr.Zero) return;

                // One postfix; it covers every S1API character that has its messaging set up.
                new HarmonyLib.Harmony(HarmonyId).Patch(refresh, postfix: new HarmonyMethod(typeof(SenderFix), nameof(Postfix)));
                Kit.Log?.Msg("Message contact cards are kept safe for every S1API character (set up by " + by + ").");
            }
            catch (Exception e) { Kit.Log?.Warning("Message contact card guard couldn't start: " + e.Message); }
        }

        private static void Postfix(S1API.Entities.NPC __instance)
        {
            // The postfix runs on every icon refresh, so _warned limits a failure to a single
            // warning per session.
            try
            {
                if (__instance == null || _s1npc == null) return;
                // S1NPC is read by reflection; "as" yields null for anything that isn't the game's
                // NPC type.
                var npc = _s1npc.GetValue(__instance) as Il2CppScheduleOne.NPCs.NPC;
                var convo = npc != null ? npc.MSGConversation : null;
                if (convo != null) Guard(convo);
            }
            catch (Exception e) { if (!_warned) { _warned = true; Kit.Log?.Warning("Message contact card guard: " + e.Message); } }
        }
    }
}
