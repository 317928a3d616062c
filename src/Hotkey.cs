/*
 * Turns text such as "Ctrl+Shift+K" into a key code plus modifier flags, then checks that
 * combination against the live keyboard through Native rather than the game's input. Parse splits
 * on '+', sets a flag for each modifier, and hands every other part to KeyToVk; IsPressed polls
 * the current state each time it is called.
 */
namespace SODInputSoftlockFix
{
    // "Ctrl+Shift+K", "F9", "Alt+Home"... Read straight from the keyboard so it
    // still works when the game drops every key.
    internal sealed class Hotkey
    {
        public readonly bool Ctrl;
        public readonly bool Shift;
        public readonly bool Alt;
        public readonly int Vk;
        /// <summary>
        /// The display form is the trimmed input as typed, so its casing is kept: " ctrl+f9 " gives
        /// "ctrl+f9".
        /// </summary>
        public readonly string Text;

        private Hotkey(bool ctrl, bool shift, bool alt, int vk, string text)
        {
            Ctrl = ctrl;
            Shift = shift;
            Alt = alt;
            Vk = vk;
            Text = text;
        }

        public bool KeyDown => Native.IsDown(Vk);

        // One key alone ("F9") still counts: the modifiers are only required when asked for.
        public bool IsPressed()
        {
            // Modifiers that were not asked for are never checked, so "F9" also fires while Ctrl
            // is held.
            return KeyDown
                && (!Ctrl || Native.CtrlDown)
                && (!Shift || Native.ShiftDown)
                && (!Alt || Native.AltDown);
        }

        public static Hotkey Parse(string s)
        {
            bool ctrl = false, shift = false, alt = false;
            int vk = 0;

            // Null or blank input yields no key part, so vk stays 0 and the Ctrl+Shift+K default
            // below is used.
            foreach (string part in (s ?? "").Split('+'))
            {
                string p = part.Trim().ToUpperInvariant();
                if (p.Length == 0)
                {
                    continue;
                }

                switch (p)
                {
                    case "CTRL":
                    case "CONTROL":
                        ctrl = true;
                        continue;
                    case "SHIFT":
                        shift = true;
                        continue;
                    case "ALT":
                        alt = true;
                        continue;
                }

                // Each non-modifier part overwrites vk, so the last one decides: "F9+K" gives K,
                // and "F9+Foo" gives 0, which falls back to the default.
                vk = KeyToVk(p);
            }

            if (vk == 0)
            {
                Plugin.Logger.LogWarning($"Invalid hotkey '{s}', using Ctrl+Shift+K.");
                return new Hotkey(true, true, false, 'K', "Ctrl+Shift+K");
            }

            // s cannot be null here, because a nonzero vk needs at least one part.
            return new Hotkey(ctrl, shift, alt, vk, s.Trim());
        }

        // Plain keys coincide with their virtual key code, which is what Windows reports.
        private static int KeyToVk(string p)
        {
            if (p.Length == 1 && ((p[0] >= 'A' && p[0] <= 'Z') || (p[0] >= '0' && p[0] <= '9')))
            {
                return p[0];
            }

            // F-keys form one run from 0x70: "F9" gives fn 9 and 0x70 + 8 = 0x78, while "F0" or
            // "F25" fall through to the table and return 0.
            if (p.Length >= 2 && p[0] == 'F' && int.TryParse(p.Substring(1), out int fn) && fn >= 1 && fn <= 24)
            {
                return 0x70 + (fn - 1);
            }

            return p switch
            {
                "HOME" => 0x24,
                "END" => 0x23,
                "INSERT" => 0x2D,
                "DELETE" => 0x2E,
                "PAGEUP" => 0x21,
                "PAGEDOWN" => 0x22,
                "PAUSE" => 0x13,
                "BACKSPACE" => 0x08,
                _ => 0,
            };
        }
    }
}
