/*
 * Loads card glyph textures from PNGs embedded under the TallaDor.icons prefix and caches them by
 * id; CardGlyph chooses which ids to try for a card.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TallaDor
{
    // Card glyphs are loaded from embedded PNG resources and cached by id.
    internal static class IconStore
    {
        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        internal static Texture2D CardGlyph(HexDef card, out Color tint)
        {
            tint = Color.white;
            if (card == null) return null;
            // Example: a Prism card with id x tries x_prism, then x, then draw_x.
            if (card.R == Rarity.Prism) return Get(card.Id + "_prism") ?? Get(card.Id) ?? Get("draw_" + card.Id);
            return Get(card.Id) ?? Get("draw_" + card.Id);
        }

        internal static Texture2D Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            Texture2D t;
            if (cache.TryGetValue(id, out t)) return t;
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using Stream s = asm.GetManifestResourceStream("TallaDor.icons." + id + ".png");
                if (s == null) return null;
                byte[] buf = new byte[s.Length];
                s.Read(buf, 0, buf.Length);
                t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(t, buf)) t = null;
                // A PNG that fails to decode is cached as null and never read again; a missing
                // resource returns before this line, so it is looked up again on every call.
                cache[id] = t;
            }
            catch (Exception) { }
            return t;
        }
    }
}
