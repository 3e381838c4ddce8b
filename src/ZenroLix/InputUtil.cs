using UnityEngine;

namespace ZenroLix
{
    /// <summary>
    /// Keys and mouse buttons, read through the classic Input manager. While a mod's own screen is
    /// open (Suppressed), Down and Held see nothing, so the world's keys don't fire under it.
    /// </summary>
    internal static class InputUtil
    {
        public static bool Suppressed { get; set; }

        // Ignores Suppressed, so an open screen can still read its own close keys.
        public static bool RawDown(KeyCode key)
        {
            try { return Input.GetKeyDown(key); }
            catch { return false; }
        }

        public static bool Down(KeyCode key) { return !Suppressed && RawDown(key); }

        public static bool Held(KeyCode key)
        {
            if (Suppressed) return false;
            try { return Input.GetKey(key); }
            catch { return false; }
        }

        // Not suppressed: the screens' own buttons are clicked with it. The Input System's mouse is
        // read only if the classic call throws, and if both throw there was no press.
        public static bool MouseDown(int button)
        {
            try { return Input.GetMouseButtonDown(button); }
            catch
            {
                try
                {
                    var m = UnityEngine.InputSystem.Mouse.current;
                    if (m == null) return false;
                    var b = button == 0 ? m.leftButton : m.rightButton;
                    return b.wasPressedThisFrame;
                }
                catch { return false; }
            }
        }
    }
}
