/*
 * Holds the credits content as immutable data: AttributionEntry carries one line's name, publisher
 * and licence, and CreditsSection groups entries under a title with an id and an optional
 * footnote. CreditsCatalog exposes a fixed array of six sections whose order is the on-screen
 * order. CreditsBodyController reads each section, renders its entries, and appends the licence
 * notices under the last section, LicenseNotices, which has no entries of its own. No method here
 * computes anything; changes are edits to the array.
 */
using System;
using System.Collections.Generic;

namespace ALRALOR.UI.Menu
{
    /// <summary>One attribution line: the asset / tool / software name, its publisher or
    /// author (empty when there is none), and its licence (empty when there is none to show).</summary>
    public sealed class AttributionEntry
    {
        /// <summary>
        /// Publisher and licence default to empty strings, which the credits screen treats as "hide
        /// this label". A null is stored as given and is hidden the same way.
        /// </summary>
        public AttributionEntry(string name, string publisher = "", string license = "")
        {
            Name = name;
            Publisher = publisher;
            License = license;
        }

        public string Name { get; }
        public string Publisher { get; }
        public string License { get; }
    }

    /// <summary>
    /// One titled group of attributions. Id lets the screen find the section that receives the
    /// licence notices, whatever its title.
    /// </summary>
    public sealed class CreditsSection
    {
        public CreditsSection(
            CreditsSectionId id,
            string title,
            IReadOnlyList<AttributionEntry> entries,
            string footnote = "")
        {
            // Values are stored as given; entries are not copied or checked for null here.
            Id = id;
            Title = title;
            Entries = entries;
            Footnote = footnote;
        }

        public CreditsSectionId Id { get; }
        public string Title { get; }
        public IReadOnlyList<AttributionEntry> Entries { get; }
        /// <summary>
        /// Empty by default; the screen adds a footnote label only when this is non-empty.
        /// </summary>
        public string Footnote { get; }
    }

    /// <summary>
    /// The CREDITS screen's content: one section per kind of asset, each attribution with its
    /// name, publisher or author and licence, Unity first under ENGINE. Static data with no logic.
    /// </summary>
    public static class CreditsCatalog
    {
        /// <summary>The lead line shown above the full licence notices.</summary>
        public const string NoticesLeadLine =
            "Full required Apache-2.0 / BSD-3-Clause / MIT / SIL OFL notices follow in full.";

        /// <summary>
        /// The backing array is exposed as a read-only list; its element order is the order the
        /// screen builds sections.
        /// </summary>
        public static IReadOnlyList<CreditsSection> Sections => SectionsBackingField;

        // The skybox pack's licence line, shared by each of its skyboxes.
        private const string NebulaSkyboxesLicenseName = "Standard Unity Asset Store EULA";
        /// <summary>
        /// The skybox pack's store page, appended to the licence name below.
        /// </summary>
        private const string NebulaSkyboxesPackageUrl =
            "https://assetstore.unity.com/packages/2d/textures-materials/sky/nebula-skyboxes-219924";
        /// <summary>
        /// Joined with " · " from constants, so all four skybox entries show exactly the same
        /// licence line.
        /// </summary>
        private const string NebulaSkyboxesLicense =
            NebulaSkyboxesLicenseName + " · " + NebulaSkyboxesPackageUrl;

        /// <summary>
        /// Six sections in display order: engine, art, audio, fonts, third-party software, then
        /// licence notices. The art footnote is passed by name because it follows the entries
        /// array. The last section uses Array.Empty because its body comes only from the notices
        /// asset.
        /// </summary>
        private static readonly CreditsSection[] SectionsBackingField =
        {
            new CreditsSection(CreditsSectionId.Engine, "ENGINE", new[]
            {
                new AttributionEntry("Unity", "Unity Technologies",
                    "Unity is a trademark or registered trademark of Unity Technologies."),
            }),
            new CreditsSection(CreditsSectionId.ArtAndVisualAssets, "ART & VISUAL ASSETS", new[]
            {
                new AttributionEntry("POLYGON Sci-Fi Space Pack", "Synty Studios"),
                new AttributionEntry("POLYGON Generic", "Synty Studios"),
                new AttributionEntry("Nebula Skyboxes — Nebula_01", "Road Turtle Games",
                    NebulaSkyboxesLicense),
                new AttributionEntry("Nebula Skyboxes — Nebula_02", "Road Turtle Games",
                    NebulaSkyboxesLicense),
                new AttributionEntry("Nebula Skyboxes — Nebula_03", "Road Turtle Games",
                    NebulaSkyboxesLicense),
                new AttributionEntry("Nebula Skyboxes — Nebula_04", "Road Turtle Games",
                    NebulaSkyboxesLicense),
                new AttributionEntry("Flat Kit: Toon Shading and Water", "Dustyroom"),
                new AttributionEntry("Space Graphics Toolkit", "Carlos Wilkes",
                    "Standard Unity Asset Store EULA · "
                    + "https://assetstore.unity.com/packages/tools/level-design/space-graphics-toolkit-4160"),
            }, footnote: "Assets above are used under their respective Unity Asset Store licenses."),
            new CreditsSection(CreditsSectionId.Audio, "AUDIO", new[]
            {
                new AttributionEntry("Strizh Engine Hum",
                    "Based on ambient_01 from 30 CC0 SFX Loops by rubberduck",
                    "CC0 1.0 / Public Domain"),
                new AttributionEntry("Action signals — docking, contracts, projects, collision; "
                                     + "radio static",
                    "Made for Universe Unlimited with CC0 recordings from Freesound by "
                    + "pillwave, bassmosphere, schots, vintage2005, Engineer_815, JovianSounds, "
                    + "LukaCafuka, Jared_DiCarlo, magnuswaker, Sanderboah, tt_runscript, "
                    + "Autobot8299, sethlind, ReadeOnly, reg7783, R2dxu",
                    "Project-owned; recordings CC0 1.0 / Public Domain"),
                new AttributionEntry("Natasha FM 92.5 — The Velvet Ship",
                    "Original tracks produced for Universe Unlimited", "Suno Pro commercial terms"),
                new AttributionEntry("Red Cat Deck — This Ship Is My Home",
                    "Original tracks produced for Universe Unlimited", "Suno Pro commercial terms"),
                new AttributionEntry("FFmpeg — radio music encoding for the web version (build tool)",
                    "FFmpeg developers · Windows build by gyan.dev",
                    "GPL-3.0 · used at build time only, not distributed with the game"),
            }),
            new CreditsSection(CreditsSectionId.Fonts, "FONTS", new[]
            {
                new AttributionEntry("IBM Plex Mono",
                    "Copyright © 2017 IBM Corp. with Reserved Font Name \"Plex\".",
                    "SIL Open Font License 1.1"),
                new AttributionEntry("PT Sans Narrow",
                    "Copyright © 2010 ParaType Ltd. with Reserved Font Names \"PT Sans\" and "
                    + "\"ParaType\".",
                    "SIL Open Font License 1.1"),
                new AttributionEntry("Noto Sans SC",
                    "Copyright © 2014-2021 Adobe with Reserved Font Name \"Source\".",
                    "SIL Open Font License 1.1"),
            }),
            new CreditsSection(CreditsSectionId.ThirdPartySoftware, "THIRD-PARTY SOFTWARE", new[]
            {
                new AttributionEntry("NativeWebSocket", "Copyright 2019 Endel Dreyer · "
                                                        + "Copyright 2018 Jiri Hybek",
                    "Apache License 2.0"),
                new AttributionEntry("Google.Protobuf", "Copyright 2008 Google Inc.",
                    "BSD 3-Clause License"),
                new AttributionEntry("System.Buffers", ".NET Foundation and Contributors",
                    "MIT License"),
                new AttributionEntry("System.Memory", ".NET Foundation and Contributors",
                    "MIT License"),
                new AttributionEntry("System.Runtime.CompilerServices.Unsafe",
                    ".NET Foundation and Contributors", "MIT License"),
            }),
            new CreditsSection(CreditsSectionId.LicenseNotices, "LICENSE NOTICES", Array.Empty<AttributionEntry>()),
        };
    }
}
