/*
 * Holds one card definition: id, display text, rarity, a once flag and kind/value modifiers.
 */
using System.Collections.Generic;

namespace TallaDor
{
    public class HexDef
    {
        public string Id;
        public string Name;
        public string Desc;
        public Rarity R;
        public bool Once;
        /// <summary>
        /// Pairs each kind with its value; a list, so one kind may appear twice.
        /// </summary>
        public List<KeyValuePair<HexKind, double>> Mods = new List<KeyValuePair<HexKind, double>>();
    }
}
