/*
 * These NUnit tests check GalaxyValidator.Validate against a galaxy manifest plus the per-sector
 * configs loaded for it. The static helpers Gate, Sector, Entry and Manifest build minimal valid
 * pieces, and each test bends one of them to trip a single rule. Each test then checks that
 * result.Errors or result.Warnings holds a substring from the validator's diagnostic text. Those
 * substrings tie the tests to the exact wording of the messages. Rules covered include the
 * back-to-back pair angle, locale, duplicate and mismatched sector ids, the start sector, gate
 * destinations and reciprocity, reachability, the sector budget and null or short inputs.
 */
using System.Collections.Generic;
using NUnit.Framework;
using ALRALOR.Shared.Config;

namespace ALRALOR.Shared.Tests.Config
{
    /// <summary>
    /// Every helper is static and each test builds its own objects, so no state is shared between
    /// tests and NUnit may run them in any order.
    /// </summary>
    [TestFixture]
    public class GalaxyValidatorTests
    {
        // JumpPointData exposes no convenience constructor, so the one-line factories are
        // local helpers rather than a shared fixture.
        private static JumpPointData Gate(int id, int destSector, int destJp, bool active, float rotationDeg = 0f)
        {
            // The destination fields take plain ints here, and the tests pass 0 for both to mean
            // an unassigned gate. rotationDeg defaults to 0, so only the pair-angle tests and the
            // partner gates of reciprocal pairs set it.
            return new JumpPointData
            {
                JumpPointId = id,
                DestinationSectorIdOrNull = destSector,
                DestinationJumpPointIdOrNull = destJp,
                IsActive = active,
                Rotation_deg = rotationDeg
            };
        }

        /// <summary>
        /// With no gates passed, params gives an empty array, not null, so Sector(2) is a sector
        /// with no jump points at all. The unreachable-sector and budget tests depend on this.
        /// </summary>
        private static LocationConfig Sector(int sectorId, params JumpPointData[] gates)
        {
            return new LocationConfig { Sector = new SectorConfigData { SectorId = sectorId, JumpPoints = gates } };
        }

        private static GalaxySectorEntry Entry(int sectorId, bool enabled)
        {
            // Each entry is valid on its own: NativeLocale "en" matches the only key in
            // NameByLocale. File is derived from the id, so id 3 gives "sectors/s3.json". Tests
            // change only enabled, or mutate NativeLocale afterwards.
            return new GalaxySectorEntry
            {
                SectorId = sectorId,
                Enabled = enabled,
                File = "sectors/s" + sectorId + ".json",
                NameByLocale = new Dictionary<string, string> { { "en", "Sector " + sectorId } },
                NativeLocale = "en"
            };
        }

        // A paired gate that does not present back-to-back by rotation is invalid,
        // and the diagnostic must name the pair rule.
        [Test]
        public void LinkingDeadEnd210_AgainstGate0_FailsPairAngleRule()
        {
            // The two gates differ by 210 − 0 = 210 degrees rather than 180, so they do not sit
            // back to back. Both gates are inactive, which shows the angle rule applies to linked
            // pairs whether or not they are active.
            LocationConfig a = Sector(1, Gate(1, 2, 1, active: false, rotationDeg: 0f));
            LocationConfig b = Sector(2, Gate(1, 1, 1, active: false, rotationDeg: 210f));

            GalaxyValidator.ValidationResult result = GalaxyValidator.Validate(
                Manifest(1, Entry(1, true), Entry(2, true)), new[] { a, b });

            Assert.That(result.IsValid, Is.False,
                "Связывание пары с Δ ≠ 0 обязано падать (U2-dyxk).");
            // The test matches the substring "back-to-back". This makes sure the failure comes
            // from the pair rule and not only from a generic reciprocity message.
            Assert.That(result.Errors, Has.Some.Contains("back-to-back"),
                "Диагностика обязана называть парное правило, а не общую взаимность.");
        }

        [Test]
        public void BackToBackPair_270and90_PassesPairAngleRule()
        {
            // 270 − 90 = 180, the same gap as the 0/180 partners used by the reciprocal tests
            // below, so this pair passes the pair rule.
            LocationConfig a = Sector(1, Gate(1, 2, 1, active: true, rotationDeg: 270f));
            LocationConfig b = Sector(2, Gate(1, 1, 1, active: true, rotationDeg: 90f));

            GalaxyValidator.ValidationResult result = GalaxyValidator.Validate(
                Manifest(1, Entry(1, true), Entry(2, true)), new[] { a, b });

            Assert.That(result.IsValid, Is.True,
                $"270↔90 — «спина к спине» (Δ=0 mod 360), как боевые пары: {string.Join("; ", result.Errors)}");
        }

        [Test]
        public void PairOffCenterButBackToBack_Passes_CenterFacingIsNotTheRule()
        {
            // 264.12 − 84.12 = 180 again, although neither angle is a multiple of 90. Only the
            // difference between the two gates is checked, not any fixed heading for either gate.
            LocationConfig a = Sector(1, Gate(1, 2, 1, active: true, rotationDeg: 264.12f));
            LocationConfig b = Sector(2, Gate(1, 1, 1, active: true, rotationDeg: 84.12f));

            Assert.That(GalaxyValidator.Validate(
                Manifest(1, Entry(1, true), Entry(2, true)), new[] { a, b }).IsValid, Is.True,
                "Линтер по «лицом к центру» отверг бы валидные боевые конфиги — правило только парное.");
        }

        private static GalaxyConfig Manifest(int start, params GalaxySectorEntry[] entries)
        {
            // The region name holds only "en" and NativeLocale is "en", so a fresh manifest passes
            // the locale check. StartSectorId is the only field tests vary through the factory.
            return new GalaxyConfig
            {
                SchemaVersion = 1,
                GalaxyId = "test",
                NameByLocale = new Dictionary<string, string> { { "en", "Test Region" } },
                NativeLocale = "en",
                StartSectorId = start,
                Sectors = entries
            };
        }

        /// <summary>
        /// This only forwards to GalaxyValidator.Validate, but params lets tests list loaded
        /// sectors inline. The array is passed where the validator takes a list.
        /// </summary>
        private static GalaxyValidator.ValidationResult Validate(GalaxyConfig manifest, params LocationConfig[] loaded)
        {
            return GalaxyValidator.Validate(manifest, loaded);
        }

        private static bool AnyError(GalaxyValidator.ValidationResult r, string fragment)
        {
            // Errors is a List<string>, and Exists with string.Contains does a case-sensitive
            // substring match over all errors. A test passes if any message contains the fragment,
            // even when other errors are also present.
            return r.Errors.Exists(e => e.Contains(fragment));
        }

        [Test]
        public void Validate_TwoReciprocalActiveSectors_IsValid_NoWarnings()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true), Entry(2, true));
            LocationConfig a = Sector(1, Gate(1, 2, 1, active: true));
            // Gate 1 of sector 1 targets sector 2 jp 1, and gate 1 of sector 2 targets sector 1 jp
            // 1, with rotations 0 and 180. This is the smallest pairing that is fully reciprocal,
            // active and back to back, so both lists must be empty.
            LocationConfig b = Sector(2, Gate(1, 1, 1, active: true, rotationDeg: 180f));

            GalaxyValidator.ValidationResult result = Validate(manifest, a, b);

            Assert.That(result.IsValid, Is.True, string.Join("; ", result.Errors));
            Assert.That(result.Warnings, Is.Empty);
        }

        [Test]
        public void NativeLocaleMustPointAtAuthoredRegionAndSectorName()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true));
            // Both locale checks fail in a single run, so the test also expects the validator to
            // report both errors rather than stop at the first one.
            manifest.NativeLocale = "ru";            // manifest NameByLocale holds only "en"
            manifest.Sectors[0].NativeLocale = "zh"; // entry NameByLocale holds only "en"
            // The sector has no gates, so no gate rule can add noise to the locale errors.
            LocationConfig a = Sector(1);

            GalaxyValidator.ValidationResult result = Validate(manifest, a);

            Assert.That(result.IsValid, Is.False);
            Assert.That(result.Errors, Has.Some.Contains("manifest.nativeLocale"));
            Assert.That(result.Errors, Has.Some.Contains("manifest.sectors[0].nativeLocale"));
        }

        [Test]
        public void Validate_DuplicateManifestSectorId_Error()
        {
            // Two manifest entries and two loaded sectors keep the loaded count equal to the
            // manifest count, so the duplicate-id message is the error under test.
            GalaxyConfig manifest = Manifest(1, Entry(1, true), Entry(1, true));
            LocationConfig a = Sector(1);
            LocationConfig b = Sector(1);

            GalaxyValidator.ValidationResult result = Validate(manifest, a, b);

            Assert.That(result.IsValid, Is.False);
            Assert.That(AnyError(result, "duplicate manifest sectorId=1"), Is.True, string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_FileSectorIdMismatchesManifest_Error()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true));
            // The manifest lists sector 1 but the loaded file declares 99, and the expected text
            // names the id taken from the file.
            LocationConfig a = Sector(99);

            GalaxyValidator.ValidationResult result = Validate(manifest, a);

            Assert.That(result.IsValid, Is.False);
            Assert.That(AnyError(result, "sector.sectorId=99"), Is.True, string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_StartSectorNotInManifest_Error()
        {
            // StartSectorId 7 matches no manifest entry; the only entry is sector 1.
            GalaxyConfig manifest = Manifest(7, Entry(1, true));
            LocationConfig a = Sector(1);

            GalaxyValidator.ValidationResult result = Validate(manifest, a);

            Assert.That(AnyError(result, "startSectorId=7 is not present"), Is.True, string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_StartSectorDisabled_Error()
        {
            // Sector 1 is present but disabled, which is its own error, separate from the "not
            // present" case above.
            GalaxyConfig manifest = Manifest(1, Entry(1, false));
            LocationConfig a = Sector(1);

            GalaxyValidator.ValidationResult result = Validate(manifest, a);

            Assert.That(AnyError(result, "startSectorId=1 refers to a disabled sector"), Is.True, string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_DestinationSectorNotInManifest_Error()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true));
            // The gate is inactive, so only the missing destination sector is under test, not any
            // rule about active gates.
            LocationConfig a = Sector(1, Gate(1, destSector: 5, destJp: 1, active: false));

            GalaxyValidator.ValidationResult result = Validate(manifest, a);

            Assert.That(AnyError(result, "destination sector 5 is not present in the manifest"), Is.True, string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_PairedJumpPointMissing_Error()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true), Entry(2, true));
            // Sector 2 has only jump point 1, so the twin id 9 cannot be resolved. Sector 2's gate
            // points back correctly with rotation 180, so the lookup failure is the error under
            // test.
            LocationConfig a = Sector(1, Gate(1, destSector: 2, destJp: 9, active: false));
            LocationConfig b = Sector(2, Gate(1, destSector: 1, destJp: 1, active: false, rotationDeg: 180f));

            GalaxyValidator.ValidationResult result = Validate(manifest, a, b);

            Assert.That(AnyError(result, "paired jumpPoint 9 not found in destination sector 2"), Is.True, string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_PairDoesNotPointBack_ReciprocityBrokenError()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true), Entry(2, true));
            // Gate 1 of #2 points at jumpPoint 2 of #1, not back at #1 jp1, so the
            // pairing is one-way even though the target exists.
            LocationConfig a = Sector(1, Gate(1, destSector: 2, destJp: 1, active: false));
            // The target gate exists, but its destination jump point (2) differs from the gate
            // that points at it (1).
            LocationConfig b = Sector(2, Gate(1, destSector: 1, destJp: 2, active: false));

            GalaxyValidator.ValidationResult result = Validate(manifest, a, b);

            Assert.That(AnyError(result, "reciprocity is broken"), Is.True, string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_UnassignedNeighborGate_SkippedByReciprocity()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true));
            // Both sentinels on the same gate: not yet assigned, skipped by the reciprocity check.
            LocationConfig a = Sector(1, Gate(1, destSector: 0, destJp: 0, active: false));

            // The sector's only gate is unassigned and inactive, so nothing links or needs
            // reaching, and the result must be valid.
            GalaxyValidator.ValidationResult result = Validate(manifest, a);

            Assert.That(result.IsValid, Is.True, string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_ActiveGateIntoDisabledSector_Error()
        {
            // Sector 2 is in the manifest but disabled. The pair is reciprocal, active and back to
            // back, so the disabled destination is what triggers the error.
            GalaxyConfig manifest = Manifest(1, Entry(1, true), Entry(2, false));
            LocationConfig a = Sector(1, Gate(1, destSector: 2, destJp: 1, active: true));
            LocationConfig b = Sector(2, Gate(1, destSector: 1, destJp: 1, active: true, rotationDeg: 180f));

            GalaxyValidator.ValidationResult result = Validate(manifest, a, b);

            Assert.That(AnyError(result, "is active but its destination sector 2 is disabled"), Is.True, string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_InactiveGateIntoDisabledSector_NoActiveDestinationError()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true), Entry(2, false));
            LocationConfig a = Sector(1, Gate(1, destSector: 2, destJp: 1, active: false));
            LocationConfig b = Sector(2, Gate(1, destSector: 1, destJp: 1, active: false, rotationDeg: 180f));

            GalaxyValidator.ValidationResult result = Validate(manifest, a, b);

            // This asserts only that the active-gate error is absent, not that the whole result is
            // valid, because sector 2 being disabled may still raise other diagnostics.
            Assert.That(AnyError(result, "is active but its destination"), Is.False, string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_ActiveGateWithNoDestination_Error()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true));
            // This is the same unassigned gate as the skipped-reciprocity case, but marked active,
            // which the test expects to be an error.
            LocationConfig a = Sector(1, Gate(1, destSector: 0, destJp: 0, active: true));

            GalaxyValidator.ValidationResult result = Validate(manifest, a);

            Assert.That(result.IsValid, Is.False);
            Assert.That(AnyError(result, "is active but has no destination"), Is.True, string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_InactiveGateWithNoDestination_IsValid()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true));
            LocationConfig a = Sector(1, Gate(1, destSector: 0, destJp: 0, active: false));

            GalaxyValidator.ValidationResult result = Validate(manifest, a);

            Assert.That(result.IsValid, Is.True, string.Join("; ", result.Errors));
            // Beyond IsValid, this checks that no "has no destination" message at all is emitted
            // for an inactive unassigned gate.
            Assert.That(AnyError(result, "has no destination"), Is.False, string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_DestinationWithoutPairedJumpPointId_Error()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true), Entry(2, true));
            // A destination sector with twin id 0 is only half assigned. Sector 2's gate is fully
            // unassigned, so only sector 1's gate gives this error.
            LocationConfig a = Sector(1, Gate(1, destSector: 2, destJp: 0, active: false));
            LocationConfig b = Sector(2, Gate(1, destSector: 0, destJp: 0, active: false));

            GalaxyValidator.ValidationResult result = Validate(manifest, a, b);

            Assert.That(result.IsValid, Is.False);
            Assert.That(AnyError(result, "twin jumpPoint id must be set"), Is.True, string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_ReachableViaActiveGates_NoWarningNoError()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true), Entry(2, true));
            LocationConfig a = Sector(1, Gate(1, destSector: 2, destJp: 1, active: true));
            LocationConfig b = Sector(2, Gate(1, destSector: 1, destJp: 1, active: true, rotationDeg: 180f));

            GalaxyValidator.ValidationResult result = Validate(manifest, a, b);

            Assert.That(result.IsValid, Is.True, string.Join("; ", result.Errors));
            Assert.That(result.Warnings, Is.Empty);
        }

        [Test]
        public void Validate_ReachableOnlyViaInactiveGates_Warning_NotError()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true), Entry(2, true));
            // The pair is reciprocal and back to back, but both gates are inactive. Sector 2 still
            // counts as reached from start sector 1, and the test expects only a warning, with
            // IsValid staying true.
            LocationConfig a = Sector(1, Gate(1, destSector: 2, destJp: 1, active: false));
            LocationConfig b = Sector(2, Gate(1, destSector: 1, destJp: 1, active: false, rotationDeg: 180f));

            GalaxyValidator.ValidationResult result = Validate(manifest, a, b);

            Assert.That(result.IsValid, Is.True, string.Join("; ", result.Errors));
            Assert.That(result.Warnings.Exists(w => w.Contains("reachable from start sector 1 only via inactive gates")), Is.True,
                string.Join("; ", result.Warnings));
        }

        [Test]
        public void Validate_EnabledSectorUnreachable_Error()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true), Entry(2, true));
            // Two enabled sectors that never link: no gates at all.
            LocationConfig a = Sector(1);
            // Neither sector has gates, so enabled sector 2 has no path from start sector 1.
            // Compare the previous test: an inactive link gives a warning, no link gives an error.
            LocationConfig b = Sector(2);

            GalaxyValidator.ValidationResult result = Validate(manifest, a, b);

            Assert.That(AnyError(result, "enabled sector 2 is unreachable from start sector 1"), Is.True, string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_DisabledSectorUnreachable_NotRequired()
        {
            // The same gateless layout with sector 2 disabled must produce no "unreachable" error,
            // since only enabled sectors have to be reachable.
            GalaxyConfig manifest = Manifest(1, Entry(1, true), Entry(2, false));
            LocationConfig a = Sector(1);
            LocationConfig b = Sector(2);

            GalaxyValidator.ValidationResult result = Validate(manifest, a, b);

            Assert.That(AnyError(result, "unreachable"), Is.False, string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_ExceedsSectorBudget_Error()
        {
            // One entry more than MaxSectors is the smallest count that should break the budget.
            // The expected message embeds the constant, so the test follows its value.
            int count = GalaxyValidator.MaxSectors + 1;
            GalaxySectorEntry[] entries = new GalaxySectorEntry[count];
            LocationConfig[] loaded = new LocationConfig[count];
            for (int i = 0; i < count; i++)
            {
                int id = i + 1;
                // Only sector 1, the start sector, is enabled, so the many gateless sectors do not
                // add "unreachable" errors to the budget error.
                entries[i] = Entry(id, id == 1);
                loaded[i] = Sector(id);
            }

            GalaxyValidator.ValidationResult result = Validate(Manifest(1, entries), loaded);

            Assert.That(AnyError(result, "exceeds the budget of " + GalaxyValidator.MaxSectors), Is.True,
                string.Join("; ", result.Errors));
        }

        [Test]
        public void Validate_NullManifest_Error_NotThrow()
        {
            // There is no try/catch, so an exception would fail the test; the validator must
            // report a null manifest through IsValid instead.
            GalaxyValidator.ValidationResult result = GalaxyValidator.Validate(null, new List<LocationConfig>());

            Assert.That(result.IsValid, Is.False);
        }

        [Test]
        public void Validate_NullLoadedList_Error_NotThrow()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true));

            // The cast gives the null literal the static type of the list the validator receives,
            // so the call compiles with a null loaded list.
            GalaxyValidator.ValidationResult result = GalaxyValidator.Validate(manifest, (IReadOnlyList<LocationConfig>)null);

            Assert.That(result.IsValid, Is.False);
        }

        [Test]
        public void Validate_LoadedCountMismatch_Error()
        {
            GalaxyConfig manifest = Manifest(1, Entry(1, true), Entry(2, true));
            // The manifest has two entries but only one sector is loaded, which is enough to
            // trigger the count check.
            LocationConfig a = Sector(1);

            GalaxyValidator.ValidationResult result = Validate(manifest, a);

            Assert.That(AnyError(result, "does not match manifest"), Is.True, string.Join("; ", result.Errors));
        }
    }
}
