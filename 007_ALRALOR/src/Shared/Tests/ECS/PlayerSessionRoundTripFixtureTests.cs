/*
 * Builds a player entity in a fixed state and runs it through
 * SessionLifecycleSystem.OnConnectionAccepted. PlayerSessionSnapshotCadenceSystem then emits a
 * snapshot, and a callback captures the bytes. One test parses those bytes as a ServerMessageProto
 * and checks wallet, cargo, contract, location, pilot name, FTUE flag and schema version. The
 * other compares them byte for byte with a stored file, or rewrites that file when
 * U2_REGEN_FIXTURE is "1". ResolveRepoPath locates the file by walking up from the working
 * directory.
 */
using System;
using System.IO;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;
using Google.Protobuf;

// factory-allow: fixture-test строит transient server state напрямую.

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// Round-trip test для PlayerSessionSnapshotProto: server emission (cadence system) →
    /// bytes → decode (Proto parse) → assertion на содержимое snapshot.
    ///
    /// **Fixture-file integrity**: committed fixture файл в
    /// `src/shared/Tests/Fixtures/playerSessionSnapshotRoundTrip.bin` — детерминированный
    /// snapshot, проверяется byte-exact против current emission. Environment variable
    /// `U2_REGEN_FIXTURE=1` записывает fixture; без него test падает, если fixture
    /// отсутствует или не совпадает.
    /// </summary>
    [TestFixture]
    public class PlayerSessionRoundTripFixtureTests
    {
        /// <summary>
        /// Resolved against the repository root found by ResolveRepoPath, not against the test's
        /// working directory.
        /// </summary>
        private const string FixtureRelativePath = "src/shared/Tests/Fixtures/playerSessionSnapshotRoundTrip.bin";

        /// <summary>
        /// Every time value is an explicit double (1,234,567 at connect, 1,234,667 for location,
        /// 1,234,767 at emit), so no clock reading can change the bytes between runs.
        /// </summary>
        private static byte[] BuildDeterministicSnapshotBytes()
        {
            // Исходное состояние фиксированное; EmitForPlayer детерминирован
            // (no DateTime.Now / no Random + no environment dependence).
            GameContext context = new GameContext();
            SessionLifecycleSystem sessionSystem = new SessionLifecycleSystem(context, null);
            GameEntity entity = PlayerSessionTestFixture.CreateBarePlayerEntity(context);
            entity.AddPlayerOwned(1);
            // The 6.0 passed to the config is what the decode test later reads back as the bay's
            // CapacityScu.
            sessionSystem.OnConnectionAccepted(entity, "Test Pilot", PlayerSessionTestFixture.CreateStrizhConfig(6.0f), 1_234_567.0);
            entity.ReplaceWallet(380L, 0L, 1);
            entity.cargoHold.Bay.Contents["potable_water"] = 4.0f;
            // The bay's Contents dictionary is edited in place, then the same Bay object is passed
            // to ReplaceCargoHold so the change goes through Entitas' replace path instead of only
            // mutating the object.
            entity.ReplaceCargoHold(entity.cargoHold.Bay);
            entity.ReplaceLocationContext(LocationState.Docked, 2, 1_234_667.0, null);
            // The decode test reads back id 42, cargo type, reward 380 and the final true flag as
            // IsFtueStarter.
            entity.AddActiveContract(
                42u,
                "cargo",
                SectorAddressTestFixture.Perekrestok(1),
                SectorAddressTestFixture.Perekrestok(2),
                "potable_water",
                4.0f,
                380L,
                0L,
                900.0,
                60.5,
                "E",
                true);
            // The dirty mark comes after all state edits; the assertion below expects the cadence
            // system to emit for a dirty entity.
            entity.MarkPlayerSessionDirty();

            byte[] captured = null;
            // The first argument is the send callback taking a uint and the encoded bytes; only
            // the bytes are kept, and the remaining dependencies are passed as null.
            PlayerSessionSnapshotCadenceSystem cadenceSystem = new PlayerSessionSnapshotCadenceSystem(
                new Action<uint, byte[]>((_, bytes) =>
                {
                    captured = bytes;
                }),
                null, null, null, null, null);
            cadenceSystem.EmitForPlayer(entity, 1_234_767.0);
            // Entities are destroyed before asserting; the emitted bytes are already held in
            // captured.
            context.DestroyAllEntities();

            // captured stays null if EmitForPlayer never invoked the callback.
            Assert.That(captured, Is.Not.Null, "Cadence должен emit'нуть snapshot для dirty entity");
            return captured;
        }

        [Test]
        public void PlayerSessionSnapshot_RoundTrip_ServerSideEncodeDecode()
        {
            // Arrange + Act: server emission (детерминированный fixture state).
            byte[] serverBytes = BuildDeterministicSnapshotBytes();

            // Act: decode на стороне "получателя" (Proto parse).
            ServerMessageProto decodedMessage = ServerMessageProto.Parser.ParseFrom(serverBytes);

            // Assert: содержимое per-player snapshot.
            Assert.That(decodedMessage.MessageCase, Is.EqualTo(ServerMessageProto.MessageOneofCase.PlayerSessionSnapshot), "message.MessageCase");
            PlayerSessionSnapshotProto snapshot = decodedMessage.PlayerSessionSnapshot;

            // Wallet
            Assert.That(snapshot.Wallet.CreditsBalance, Is.EqualTo(380L), "snapshot.Wallet.CreditsBalance");
            Assert.That(snapshot.Wallet.ContractsCompletedTotal, Is.EqualTo(1), "snapshot.Wallet.ContractsCompletedTotal");

            // CargoHold
            Assert.That(snapshot.CargoHold.Bay.CapacityScu, Is.EqualTo(6.0f).Within(1e-6f), "snapshot.CargoHold.Bay.CapacityScu");
            Assert.That(snapshot.CargoHold.Bay.Contents["potable_water"], Is.EqualTo(4.0f).Within(1e-6f), "snapshot.CargoHold.Bay.Contents[\"potable_water\"]");

            // ActiveContract
            Assert.That(snapshot.ActiveContract, Is.Not.Null, "snapshot.ActiveContract");
            Assert.That(snapshot.ActiveContract.ContractId, Is.EqualTo(42u), "snapshot.ActiveContract.ContractId");
            Assert.That(snapshot.ActiveContract.CargoTypeId, Is.EqualTo("potable_water"), "snapshot.ActiveContract.CargoTypeId");
            Assert.That(snapshot.ActiveContract.Reward, Is.EqualTo(380L), "snapshot.ActiveContract.Reward");
            Assert.That(snapshot.ActiveContract.IsFtueStarter, Is.True, "snapshot.ActiveContract.IsFtueStarter");

            // LocationContext
            Assert.That(snapshot.LocationContext.State, Is.EqualTo((uint)LocationState.Docked), "snapshot.LocationContext.State");
            Assert.That(snapshot.LocationContext.StationIdOrZero, Is.EqualTo(2u), "snapshot.LocationContext.StationIdOrZero");

            // Identity & FTUE
            Assert.That(snapshot.PilotName, Is.EqualTo("Test Pilot"), "snapshot.PilotName");
            Assert.That(snapshot.IsInFtue, Is.True, "snapshot.IsInFtue");
            Assert.That(snapshot.SchemaVersion, Is.EqualTo(2u), "snapshot.SchemaVersion");
        }

        [Category("LeftOut")]
        [Test]
        public void PlayerSessionSnapshot_FixtureFile_MatchesCurrentEmission()
        {
            // Arrange + Act: детерминированный snapshot bytes.
            byte[] currentBytes = BuildDeterministicSnapshotBytes();

            // In normal runs this is the file compared against; in regeneration mode it is where
            // the file is written.
            string fixturePath = ResolveRepoPath(FixtureRelativePath);

            // Env var U2_REGEN_FIXTURE=1 записывает fixture;
            // без env var test падает, если fixture missing или bytes mismatch.
            if (System.Environment.GetEnvironmentVariable("U2_REGEN_FIXTURE") == "1")
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fixturePath));
                File.WriteAllBytes(fixturePath, currentBytes);
                // Assert.Pass ends the test by throwing, so the return after it is not reached.
                Assert.Pass($"Fixture regenerated: {fixturePath} ({currentBytes.Length} bytes)");
                return;
            }

            Assert.That(File.Exists(fixturePath), Is.True, $"Fixture отсутствует: {fixturePath}. Запусти `U2_REGEN_FIXTURE=1 dotnet test --filter PlayerSessionRoundTripFixtureTests` для создания.");
            byte[] fixtureBytes = File.ReadAllBytes(fixturePath);
            // NUnit compares the arrays element by element, so a difference in length or in any
            // single byte fails.
            Assert.That(fixtureBytes, Is.EqualTo(currentBytes), "Fixture bytes не совпадают с current emission. Если изменения намеренные — регенерируй fixture: `U2_REGEN_FIXTURE=1 dotnet test --filter PlayerSessionRoundTripFixtureTests`.");
        }

        /// <summary>
        /// Walks upward from the current directory and returns the relative path joined to the
        /// first ancestor holding a .gitignore file or a .git directory. If none is found, it
        /// returns relativePath unchanged, which later File calls resolve against the working
        /// directory.
        /// </summary>
        private static string ResolveRepoPath(string relativePath)
        {
            // Поиск корня репо: ищем `.git` или `.gitignore`, поднимаясь от cwd.
            DirectoryInfo cur = new DirectoryInfo(Directory.GetCurrentDirectory());
            while (cur != null)
            {
                string candidate = Path.Combine(cur.FullName, relativePath);
                if (File.Exists(Path.Combine(cur.FullName, ".gitignore")) ||
                    Directory.Exists(Path.Combine(cur.FullName, ".git")))
                {
                    return candidate;
                }
                cur = cur.Parent;
            }
            return relativePath;
        }
    }
}
