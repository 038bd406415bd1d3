/*
 * Maps a GTA V control index to the keyboard key name that FiveM's key mapping uses for it,
 * through one fixed static table. GetKeyName looks a control up there and gives an empty string
 * when the table has no entry, so callers have to treat "" as "no key known".
 */
using System.Collections.Generic;

namespace TelleRen
{
    public class ControlKey
    {
        // GTA V control index -> the keyboard key that FiveM's key mapping names for it.
        private static readonly Dictionary<int, string> keys = new Dictionary<int, string>
        {
            { 0, "V" },
            { 19, "LMENU" },
            { 20, "Z" },
            { 21, "LSHIFT" },
            { 22, "SPACE" },
            { 23, "F" },
            { 26, "C" },
            { 29, "B" },
            { 32, "W" },
            { 33, "S" },
            { 34, "A" },
            { 35, "D" },
            { 36, "LCONTROL" },
            { 37, "TAB" },
            { 38, "E" },
            { 44, "Q" },
            { 45, "R" },
            { 47, "G" },
            { 48, "Z" },
            { 56, "F9" },
            { 57, "F10" },
            { 73, "X" },
            { 74, "H" },
            { 75, "F" },
            { 79, "C" },
            { 166, "F5" },
            { 167, "F6" },
            { 168, "F7" },
            { 170, "F3" },
            { 182, "L" },
            { 199, "P" },
            { 200, "ESCAPE" },
            { 201, "RETURN" },
            { 244, "M" },
            { 245, "T" },
            { 246, "Y" },
            { 249, "N" },
            { 288, "F1" },
            { 289, "F2" },
            { 303, "U" },
            { 311, "K" },
            { 344, "F11" },
        };

        public string GetKeyName(int control)
        {
            string key;
            // Several indices share a key (20 and 48 both give "Z", 23 and 75 both give "F", 26
            // and 79 both give "C"), so a key name can't be turned back into one control; an index
            // with no entry, such as 1, gives "".
            return keys.TryGetValue(control, out key) ? key : "";
        }
    }
}
