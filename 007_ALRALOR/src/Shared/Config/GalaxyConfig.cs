using System;
using System.Collections.Generic;

namespace ALRALOR.Shared.Config
{
    /// <summary>
    /// Typed view of the galaxy config — the config-authored galaxy roster.
    /// </summary>
    public sealed class GalaxyConfig
    {
        /// <summary>Schema version of the document.</summary>
        public int SchemaVersion { get; set; }

        /// <summary>Sector id the galaxy opens on.</summary>
        public int StartSectorId { get; set; }

        /// <summary>Galaxy identity.</summary>
        public string GalaxyId { get; set; } = string.Empty;

        /// <summary>Galaxy display name per locale.</summary>
        public Dictionary<string, string> NameByLocale { get; set; } = new();

        /// <summary>Native display-name locale of the galaxy.</summary>
        public string NativeLocale { get; set; } = string.Empty;

        /// <summary>Authored sector entries in authored array order.</summary>
        public GalaxySectorEntry[] Sectors { get; set; } = Array.Empty<GalaxySectorEntry>();
    }

    /// <summary>One authored sector entry inside the galaxy roster.</summary>
    public sealed class GalaxySectorEntry
    {
        /// <summary>Stable global sector id.</summary>
        public int SectorId { get; set; }

        /// <summary>Whether the sector is enabled.</summary>
        public bool Enabled { get; set; }

        /// <summary>Base file name of the sector config.</summary>
        public string File { get; set; } = string.Empty;

        /// <summary>Display name per locale.</summary>
        public Dictionary<string, string> NameByLocale { get; set; } = new();

        /// <summary>Native display-name locale of the sector.</summary>
        public string NativeLocale { get; set; } = string.Empty;
    }
}
