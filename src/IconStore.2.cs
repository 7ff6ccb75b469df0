/*
 * Turns an icon id into a texture by reading the embedded png resource named
 * TallaDor.icons.<id>.png. The image is decoded into an RGBA32 texture without mipmaps, and the
 * result is cached by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace TallaDor
{
    /// <summary>Loads hex icons from embedded png resources and caches them.</summary>
    internal static class IconStore
    {
        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        internal static Texture2D Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            Texture2D tex;
            if (cache.TryGetValue(id, out tex)) return tex;
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using Stream stream = assembly.GetManifestResourceStream("TallaDor.icons." + id + ".png");
                // A missing resource returns null without caching, so it is looked up again on the
                // next call.
                if (stream == null) return null;
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // A failed decode is cached as null, so it is never retried.
                if (!ImageConversion.LoadImage(tex, data)) tex = null;
                cache[id] = tex;
            }
            catch (Exception) { }
            return tex;
        }
    }
}
