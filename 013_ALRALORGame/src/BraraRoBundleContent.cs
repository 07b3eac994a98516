/*
 * Holds a data text together with its textures; a null texture list becomes an empty array, so
 * Textures is never null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.Game
{
    public sealed class BraraRoBundleContent
    {
        public BraraRoBundleContent(string dataText, IReadOnlyList<Texture> textures)
        {
            DataText = dataText;
            Textures = textures ?? Array.Empty<Texture>();
        }

        public string DataText { get; }
        public IReadOnlyList<Texture> Textures { get; }
    }
}
