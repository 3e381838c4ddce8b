using System;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Messaging;
using ZenroLix;

namespace DordeTia
{
    internal static partial class SenderFix
    {
        /// <summary>
        /// Sets the conversation's contact card right from the character it belongs to: a missing card is
        /// made, and a blank or wrong name, NPC id or icon is replaced. The first call checks that all four
        /// handles are instance fields (neither static 0x10 nor literal 0x40); if not, nothing is touched.
        /// </summary>
        private static void Guard(MSGConversation convo)
        {
            if (!_checked)
            {
                _checked = true;
                _ok = Plain(_fSender) && Plain(_fName) && Plain(_fId) && Plain(_fIcon);
                if (!_ok) Kit.Log?.Warning("Message contact cards aren't laid out as expected, so they're left alone.");
            }
            var npc = convo.NPC;
            if (!_ok || npc == null) return;
            var card = convo._sender;
            bool fixedIt = card == null;
            if (card == null) convo._sender = card = new MessageContactInfo();
            string name = npc.FullName, id = npc.ID;
            if (!string.IsNullOrEmpty(name) && card._name != name) { card._name = name; fixedIt = true; }
            if (!string.IsNullOrEmpty(id) && card._npcId != id) { card._npcId = id; fixedIt = true; }
            var icon = npc.MugshotSprite;
            if (icon != null && card._icon != icon) { card._icon = icon; fixedIt = true; }
            if (fixedIt) Kit.Log?.Msg("Message contact card for " + name + " set right.");
        }

        private static bool Plain(IntPtr field) { return field != IntPtr.Zero && (IL2CPP.il2cpp_field_get_flags(field) & 0x50) == 0; }
    }
}
