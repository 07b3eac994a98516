/*
 * Checks that the player-session protobuf messages survive ToByteArray followed by
 * Parser.ParseFrom with their fields intact, and that field presence survives too: an unset
 * message or optional field parses back as null or as HasX false, while an explicit zero stays
 * present. Each test builds its own source message, serializes it, parses a fresh instance and
 * compares fields, so the tests share no state apart from the FloatTolerance constant. Two tests
 * work through descriptor reflection instead of generated properties. One pins the snapshot's
 * field numbers and checks that tags 14 and 15 are encoded after the earlier fields, which stay
 * byte-identical. The other runs the same route-field presence checks over both contract message
 * types. A further test parses new contract bytes with the Legacy0276 parser types and compares
 * every field they expose.
 */
using System.Linq;
using NUnit.Framework;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Proto
{
    /// <summary>
    /// Round-trip + presence-семантика сгенерированных proto-сообщений сессии игрока
    /// (<c>PlayerSessionSnapshotProto</c>, <c>WalletProto</c>, <c>CargoBayProto</c>,
    /// <c>CargoHoldProto</c>, <c>ActiveContractProto</c>, <c>ContractCardProto</c>,
    /// <c>LocationContextProto</c>, <c>UndockHeadingResultProto</c>, <c>ClientErrorProto</c>,
    /// а также три client→server request'а: <c>AcceptContractRequestProto</c>,
    /// <c>AbandonContractRequestProto</c>, <c>DeliverContractRequestProto</c>).
    /// Сгенерированный код держит только схему и сериализацию — <b>ни состояния, ни поведения</b>,
    /// поэтому здесь проверяется именно транспорт:
    ///
    /// <list type="bullet">
    ///   <item><description>значение C# <c>LocationState</c> round-trip'ится и совпадает
    ///   с <c>(uint)value</c>;</description></item>
    ///   <item><description>контракт с активной задачей НЕ получает подставного нулевого
    ///   значения, а контракт без задачи остаётся <c>null</c>;</description></item>
    ///   <item><description>теги снапшота стабильны, новые поля только дописываются в конец.</description></item>
    /// </list>
    /// </summary>
    [TestFixture]
    public class PlayerSessionProtoRoundTripTests
    {
        /// <summary>
        /// Used for float comparisons after a round trip. The values in these tests are small and
        /// exactly representable, so the tolerance only guards the comparison style and does not
        /// hide real loss.
        /// </summary>
        private const float FloatTolerance = 1e-6f;

        /// <summary>
        /// <c>UndockHeadingResultProto</c> внутри снапшота round-trip'ится с целью, сектором-источником
        /// и optional-гейтом: отсутствие гейта остаётся отсутствием, а гейт <c>0</c> — значением.
        /// </summary>
        [TestCase(null)]
        [TestCase(10)]
        [TestCase(0)]
        public void UndockHeadingResult_RoundTrip_PreservesIdentityAndOptionalGatePresence(int? viaGate)
        {
            // The snapshot also sets LocationContext and SchemaVersion, so the assertions at the
            // end show that filling the optional gate does not disturb neighbouring fields.
            var snapshot = new PlayerSessionSnapshotProto
            {
                SchemaVersion = 1u,
                LocationContext = new LocationContextProto { EnteredStateAtMs = 1234.5 },
                UndockHeadingResult = new UndockHeadingResultProto
                {
                    Target = new CurrentTargetProto
                    {
                        Kind = TargetKindProto.TargetKindContract,
                        ContractId = 42u,
                    },
                    SourceSectorId = 2,
                },
            };
            // The gate is assigned only when the case supplies one. For the null case the field is
            // never touched and must read back with HasViaJumpPointId false. The 0 case proves
            // that an explicitly assigned zero is still written and read back as present.
            if (viaGate.HasValue)
            {
                snapshot.UndockHeadingResult.ViaJumpPointId = viaGate.Value;
            }

            // The bytes are parsed into a new instance, so every assertion below reads what
            // actually crossed the wire rather than the source object.
            PlayerSessionSnapshotProto decoded = PlayerSessionSnapshotProto.Parser.ParseFrom(snapshot.ToByteArray());
            UndockHeadingResultProto result = decoded.UndockHeadingResult;

            Assert.That(result, Is.Not.Null);
            Assert.That(result.Target.Kind, Is.EqualTo(TargetKindProto.TargetKindContract));
            Assert.That(result.Target.ContractId, Is.EqualTo(42u));
            Assert.That(result.SourceSectorId, Is.EqualTo(2));
            // This is the presence check. The three cases give false for null, true for 10, and
            // true for 0, the last being the case a plain proto3 scalar would lose.
            Assert.That(result.HasViaJumpPointId, Is.EqualTo(viaGate.HasValue));
            if (viaGate.HasValue)
            {
                Assert.That(result.ViaJumpPointId, Is.EqualTo(viaGate.Value));
            }
            // An exact comparison is valid here because 1234.5 is exactly representable as a
            // double, and a double field is written as its full 64-bit value.
            Assert.That(decoded.LocationContext.EnteredStateAtMs, Is.EqualTo(1234.5));
            Assert.That(decoded.SchemaVersion, Is.EqualTo(1));
        }

        /// <summary>
        /// Message-поле <c>undock_heading_result</c>: отсутствие на проводе даёт <c>null</c>,
        /// а пустой, но установленный результат остаётся present (без цели и без гейта).
        /// </summary>
        [Test]
        public void UndockHeadingResult_MessagePresence_DistinguishesAbsentFromEmpty()
        {
            // Только schema_version (тег 8, varint) = 1.
            PlayerSessionSnapshotProto absent = PlayerSessionSnapshotProto.Parser.ParseFrom(new byte[] { 64, 1 });
            // The parse works with a hand-built byte pair. 64 is field number 8 shifted left by
            // three with wire type 0 (varint), followed by the varint value 1, so no other field
            // is present on the wire.
            Assert.That(absent.SchemaVersion, Is.EqualTo(1));
            // Generated C# returns null for a message field that never appeared on the wire, which
            // is the absent side of the distinction.
            Assert.That(absent.UndockHeadingResult, Is.Null);

            // Assigning an empty message still marks the field as set. Serialization then writes
            // tag 14 with a zero-length payload, and the parser turns that back into a non-null,
            // empty result.
            absent.UndockHeadingResult = new UndockHeadingResultProto();
            PlayerSessionSnapshotProto present = PlayerSessionSnapshotProto.Parser.ParseFrom(absent.ToByteArray());
            Assert.That(present.UndockHeadingResult, Is.Not.Null);
            // The nested Target and the optional gate were never set inside the empty result, so
            // both stay absent even though their container is present.
            Assert.That(present.UndockHeadingResult.Target, Is.Null);
            Assert.That(present.UndockHeadingResult.HasViaJumpPointId, Is.False);
        }

        /// <summary>
        /// Нумерация полей снапшота — стабильный wire-контракт: <c>ship_cosmetics</c> дописан тегом 15
        /// после <c>undock_heading_result</c> (14), а прежние теги кодируются байт в байт как раньше.
        /// </summary>
        [Test]
        public void ShipCosmetics_IsAppendedAtTag15_WhileAllPriorPlayerSessionTagsRemainStable()
        {
            (int, string)[] expectedFields =
            {
                (1, "wallet"),
                (2, "cargo_hold"),
                (3, "active_contract"),
                (4, "location_context"),
                (5, "available_contracts"),
                (6, "pilot_name"),
                (7, "is_in_ftue"),
                (8, "schema_version"),
                (9, "gate_readiness"),
                (10, "restoration_projects"),
                (11, "current_project_id"),
                (12, "current_target"),
                (13, "world_directory"),
                (14, "undock_heading_result"),
                (15, "ship_cosmetics"),
                (16, "fleet"),
                (17, "active_ship_instance_id"),
                (18, "insurance_preview"),
            };
            (int, string)[] actualFields = PlayerSessionSnapshotProto.Descriptor.Fields.InFieldNumberOrder()
                .Select(field => (field.FieldNumber, field.Name))
                .ToArray();
            // The expected list is compared element by element and in order. Renumbering,
            // renaming, removing or inserting any field of the snapshot fails here before the
            // byte-level checks run.
            Assert.That(actualFields, Is.EqualTo(expectedFields),
                "Tags 1..14 are a stable wire contract; ship_cosmetics must only append tag 15.");

            // Field 14 must stay a message of exactly UndockHeadingResultProto. Changing its type
            // under the same number would break decoding of bytes written earlier.
            FieldDescriptor undock = PlayerSessionSnapshotProto.Descriptor.FindFieldByNumber(14);
            Assert.That(undock.FieldType, Is.EqualTo(FieldType.Message));
            Assert.That(undock.MessageType.FullName, Is.EqualTo(UndockHeadingResultProto.Descriptor.FullName));
            FieldDescriptor cosmetics = PlayerSessionSnapshotProto.Descriptor.FindFieldByNumber(15);
            Assert.That(cosmetics.FieldType, Is.EqualTo(FieldType.Message));
            Assert.That(cosmetics.MessageType.FullName, Is.EqualTo(ShipCosmeticStateProto.Descriptor.FullName));

            // The snapshot is filled with non-default values for several tags below 14. This makes
            // the prefix comparison cover real encoded bytes rather than an empty prefix.
            var current = new PlayerSessionSnapshotProto { SchemaVersion = 2u };
            current.Wallet = new WalletProto { CreditsBalance = 1750L };
            current.LocationContext = new LocationContextProto { EnteredStateAtMs = 1234.5 };
            current.CurrentProjectId = 7;
            current.CurrentTarget = new CurrentTargetProto { Kind = TargetKindProto.TargetKindProject, ProjectId = 7 };
            current.WorldDirectory = new WorldDirectoryProto
            {
                Sectors =
                {
                    new WorldSectorIdentityProto { SectorId = 1u, NameByLocale = { { "ru", "Crossroads" } } },
                },
            };
            current.UndockHeadingResult = new UndockHeadingResultProto
            {
                Target = new CurrentTargetProto { Kind = TargetKindProto.TargetKindProject, ProjectId = 7 },
                SourceSectorId = 1,
                ViaJumpPointId = 2,
            };
            current.ShipCosmetics = new ShipCosmeticStateProto
            {
                ShipInstanceId = "personal:primary",
                HullId = "severin-sputnik",
                Revision = 1ul,
                LastSequence = 1ul,
                Stamps =
                {
                    new WearStampProto { Sequence = 1ul, U = 32768u, V = 16384u, Severity = 128u },
                },
            };

            // Clone on a generated message is a deep copy, so clearing the two fields on previous
            // leaves current unchanged.
            PlayerSessionSnapshotProto previous = current.Clone();
            previous.UndockHeadingResult = null;
            // With 14 and 15 removed, previous holds exactly the fields that existed before those
            // two tags. Fields 16 to 18 are left unset in current, so nothing follows tag 15.
            previous.ShipCosmetics = null;

            byte[] newBytes = current.ToByteArray();
            byte[] previousBytes = previous.ToByteArray();
            // This prefix check depends on the C# serializer writing fields in ascending
            // field-number order. Because 14 and 15 are the highest set fields, their bytes can
            // only appear after everything previous produced.
            Assert.That(newBytes.Take(previousBytes.Length), Is.EqualTo(previousBytes),
                "Прежние теги кодируются байт в байт как раньше.");

            // The remaining bytes are read as a raw protobuf stream, so the check sees tags as
            // they are on the wire, independent of the generated classes.
            var tail = new CodedInputStream(newBytes.Skip(previousBytes.Length).ToArray());
            uint tag = tail.ReadTag();
            Assert.That(WireFormat.GetTagFieldNumber(tag), Is.EqualTo(14));
            Assert.That(WireFormat.GetTagWireType(tag), Is.EqualTo(WireFormat.WireType.LengthDelimited));
            // SkipLastField consumes the length prefix and payload of the tag just read, leaving
            // the stream positioned at the next tag.
            tail.SkipLastField();
            tag = tail.ReadTag();
            Assert.That(WireFormat.GetTagFieldNumber(tag), Is.EqualTo(15));
            Assert.That(WireFormat.GetTagWireType(tag), Is.EqualTo(WireFormat.WireType.LengthDelimited));
            tail.SkipLastField();
            // ReadTag returns 0 at end of stream. A zero here proves that exactly two fields, 14
            // then 15, were appended after the prefix.
            Assert.That(tail.ReadTag(), Is.EqualTo(0u), "Tag 15 is the only field appended after stable tag 14.");
        }

        /// <summary>
        /// <c>WalletProto</c> round-trip — баланс, резерв под депозиты и счётчик выполненных контрактов.
        /// </summary>
        [Test]
        public void WalletProto_RoundTrip_PreservesAllFields()
        {
            // Each field gets a distinct non-zero value. A dropped field would read back as 0, and
            // a mix-up between two fields would read back as the wrong number, so either failure
            // is caught.
            var src = new WalletProto { CreditsBalance = 1000L, CreditsReservedDeposit = 200L, ContractsCompletedTotal = 5 };
            byte[] bytes = src.ToByteArray();
            WalletProto dst = WalletProto.Parser.ParseFrom(bytes);
            Assert.That(dst.CreditsBalance, Is.EqualTo(1000));
            Assert.That(dst.CreditsReservedDeposit, Is.EqualTo(200));
            Assert.That(dst.ContractsCompletedTotal, Is.EqualTo(5));
        }

        /// <summary>
        /// Маршрут контракта: <c>route_gate_jump_point_id</c>/<c>route_remaining_m</c> имеют proto3
        /// presence — отсутствие не должно становиться фальшивым «через 0-й гейт, 0 м до него»,
        /// и «через 0-й гейт» нельзя терять. Позиции полей — <c>16</c>/<c>17</c>.
        /// </summary>
        [Test]
        public void ContractRouteFields_RoundTrip_PresenceDistinguishesAbsentFromZero()
        {
            // Both contract types are checked through their descriptors. The same field-number,
            // presence and round-trip assertions run over each without duplicating code per
            // generated class.
            MessageDescriptor[] contracts =
            {
                ContractCardProto.Descriptor,
                ActiveContractProto.Descriptor,
            };
            for (int i = 0; i < contracts.Length; i++)
            {
                var descriptor = contracts[i];
                var gate = descriptor.FindFieldByName("route_gate_jump_point_id");
                var remaining = descriptor.FindFieldByName("route_remaining_m");
                // Assert.Multiple reports every failing check for the current descriptor together.
                // The descriptor name in each message identifies which type failed.
                Assert.Multiple(() =>
                {
                    Assert.That(gate.FieldNumber, Is.EqualTo(16), descriptor.Name);
                    Assert.That(remaining.FieldNumber, Is.EqualTo(17), descriptor.Name);
                    // HasPresence is true only when the schema tracks whether the field was set.
                    // Without it, a zero gate and zero metres would be written as nothing and read
                    // back identical to an absent route.
                    Assert.That(gate.HasPresence && remaining.HasPresence, Is.True,
                        $"{descriptor.Name}: без присутствия ноль неотличим от «сервер не прислал путь»");
                });

                // Ноль ЯВНО на проводе: через 0-й гейт и 0 м до него — каноничный путь, не отсутствие.
                IMessage zero = descriptor.Parser.ParseFrom(System.Array.Empty<byte>());
                gate.Accessor.SetValue(zero, 0);
                remaining.Accessor.SetValue(zero, 0f);
                // MessageExtensions.ToByteArray is called through the IMessage interface, because
                // the concrete type is known only through the descriptor.
                IMessage zeroBack = descriptor.Parser.ParseFrom(MessageExtensions.ToByteArray(zero));
                // An instance parsed from no bytes has no field set. It serves as the absent
                // baseline against the explicit zeros in zeroBack.
                IMessage absentBack = descriptor.Parser.ParseFrom(System.Array.Empty<byte>());

                // Присутствующие значения проходят буквально.
                IMessage value = descriptor.Parser.ParseFrom(System.Array.Empty<byte>());
                gate.Accessor.SetValue(value, 3);
                // A non-zero gate and a fractional distance with a .5 part make a dropped or
                // truncated value visible after the round trip.
                remaining.Accessor.SetValue(value, 41_250.5f);
                IMessage valueBack = descriptor.Parser.ParseFrom(MessageExtensions.ToByteArray(value));
                Assert.Multiple(() =>
                {
                    // Both accessors must report a value after the round trip even though both
                    // values are zero. This holds only if presence made the serializer write them.
                    Assert.That(gate.Accessor.HasValue(zeroBack) && remaining.Accessor.HasValue(zeroBack),
                        Is.True);
                    Assert.That(gate.Accessor.HasValue(absentBack) || remaining.Accessor.HasValue(absentBack),
                        Is.False);
                    Assert.That(gate.Accessor.GetValue(valueBack),
                        Is.EqualTo(3));
                    // GetValue returns object, so the result is cast back to float before the
                    // tolerance comparison.
                    Assert.That((float)remaining.Accessor.GetValue(valueBack),
                        Is.EqualTo(41_250.5f).Within(FloatTolerance));
                });
            }
        }

        /// <summary>
        /// Обратная совместимость: старый декодер (сгенерированный против схемы без
        /// <c>route_gate_jump_point_id</c>/<c>route_remaining_m</c>) обязан прочитать все прежние
        /// поля карточки и активного контракта без изменений, пропустив route-поля как неизвестные.
        /// </summary>
        [Test]
        public void Legacy0276Decoder_ReadsNewCardsAndActiveContract_AllOldFieldsEqual()
        {
            // The card sets every field the legacy comparison reads, plus non-zero route fields 16
            // and 17. The old-style parse therefore has extra fields in the bytes to deal with.
            var card = new ContractCardProto
            {
                ContractId = 7u,
                Type = "cargo",
                OriginSectorId = 4u,
                OriginStationId = 1u,
                DestinationSectorId = 2u,
                DestinationStationId = 3u,
                CargoTypeId = "iron_ore",
                ScuTotal = 6f,
                Reward = 500L,
                Deposit = 11L,
                DeadlineGameTimeS = 1200.5,
                Level = "E",
                IsClassLocked = true,
                IsFtueStarter = true,
                AuthorName = "NPC Smith",
                RouteGateJumpPointId = 2,
                RouteRemainingM = 18_400.25f,
            };
            // LifecycleState is set to a non-default value (Delivered), so the enum comparison
            // below cannot pass merely because both sides default to zero.
            var active = new ActiveContractProto
            {
                ContractId = 42u,
                Type = "cargo",
                OriginSectorId = 1u,
                OriginStationId = 1u,
                DestinationSectorId = 3u,
                DestinationStationId = 2u,
                CargoTypeId = "potable_water",
                ScuTotal = 4f,
                Reward = 380L,
                Deposit = 5L,
                DeadlineGameTimeS = 900.25,
                AcceptedAtGameTimeS = 60.5,
                Level = "E",
                IsFtueStarter = true,
                LifecycleState = ContractLifecycleStateProto.ContractLifecycleStateDelivered,
                RouteGateJumpPointId = 1,
                RouteRemainingM = 7000f,
            };

            // Старый декодер: поля 16/17 ему неизвестны и пропускаются, прежние поля читаются как есть.
            var oldCard = Tests.Proto.Legacy0276.LegacyContractCardProto.Parser.ParseFrom(card.ToByteArray());
            // If the Legacy0276 types do not declare fields 16 and 17, the protobuf parser keeps
            // those bytes as unknown fields rather than failing. The assertions below then check
            // that nothing else shifted.
            var oldActive = Tests.Proto.Legacy0276.LegacyActiveContractProto.Parser.ParseFrom(active.ToByteArray());

            Assert.Multiple(() =>
            {
                Assert.That(oldCard.ContractId, Is.EqualTo(card.ContractId));
                Assert.That(oldCard.Type, Is.EqualTo(card.Type));
                Assert.That(oldCard.OriginSectorId, Is.EqualTo(card.OriginSectorId));
                Assert.That(oldCard.OriginStationId, Is.EqualTo(card.OriginStationId));
                Assert.That(oldCard.DestinationSectorId, Is.EqualTo(card.DestinationSectorId));
                Assert.That(oldCard.DestinationStationId, Is.EqualTo(card.DestinationStationId));
                Assert.That(oldCard.CargoTypeId, Is.EqualTo(card.CargoTypeId));
                // Comparing floats exactly is valid because a float field is written as its raw
                // 32-bit value, and 6f is exactly representable.
                Assert.That(oldCard.ScuTotal, Is.EqualTo(card.ScuTotal));
                Assert.That(oldCard.Reward, Is.EqualTo(card.Reward));
                Assert.That(oldCard.Deposit, Is.EqualTo(card.Deposit));
                Assert.That(oldCard.DeadlineGameTimeS, Is.EqualTo(card.DeadlineGameTimeS));
                Assert.That(oldCard.Level, Is.EqualTo(card.Level));
                Assert.That(oldCard.IsClassLocked, Is.EqualTo(card.IsClassLocked));
                Assert.That(oldCard.IsFtueStarter, Is.EqualTo(card.IsFtueStarter));
                Assert.That(oldCard.AuthorName, Is.EqualTo(card.AuthorName));

                Assert.That(oldActive.ContractId, Is.EqualTo(active.ContractId));
                Assert.That(oldActive.Type, Is.EqualTo(active.Type));
                Assert.That(oldActive.OriginSectorId, Is.EqualTo(active.OriginSectorId));
                Assert.That(oldActive.OriginStationId, Is.EqualTo(active.OriginStationId));
                Assert.That(oldActive.DestinationSectorId, Is.EqualTo(active.DestinationSectorId));
                Assert.That(oldActive.DestinationStationId, Is.EqualTo(active.DestinationStationId));
                Assert.That(oldActive.CargoTypeId, Is.EqualTo(active.CargoTypeId));
                Assert.That(oldActive.ScuTotal, Is.EqualTo(active.ScuTotal));
                Assert.That(oldActive.Reward, Is.EqualTo(active.Reward));
                Assert.That(oldActive.Deposit, Is.EqualTo(active.Deposit));
                Assert.That(oldActive.DeadlineGameTimeS, Is.EqualTo(active.DeadlineGameTimeS));
                Assert.That(oldActive.AcceptedAtGameTimeS, Is.EqualTo(active.AcceptedAtGameTimeS));
                Assert.That(oldActive.Level, Is.EqualTo(active.Level));
                Assert.That(oldActive.IsFtueStarter, Is.EqualTo(active.IsFtueStarter));
                // Comparing as int checks the numeric wire value, which stays meaningful even when
                // the two sides use different generated enum types.
                Assert.That((int)oldActive.LifecycleState, Is.EqualTo((int)active.LifecycleState));
            });
        }

        /// <summary>
        /// <c>LocationContextProto</c> round-trip — состояние, станция и момент входа в состояние.
        /// </summary>
        [Test]
        public void LocationContextProto_RoundTrip_AllFields()
        {
            // The proto field is a uint, so the C# enum is cast on the way in. The next test shows
            // that this cast covers every enum member.
            var src = new LocationContextProto
            {
                State = (uint)LocationState.Docked,
                StationIdOrZero = 1u,
                EnteredStateAtMs = 12345.678,
            };
            byte[] bytes = src.ToByteArray();
            LocationContextProto dst = LocationContextProto.Parser.ParseFrom(bytes);
            Assert.That(dst.State, Is.EqualTo((uint)LocationState.Docked));
            Assert.That(dst.StationIdOrZero, Is.EqualTo(1));
            // 12345.678 is not exact in binary, but a double is still written bit-for-bit. The
            // small tolerance only keeps the comparison conventional.
            Assert.That(dst.EnteredStateAtMs, Is.EqualTo(12345.678).Within(1e-9));
        }

        /// <summary>
        /// <c>LocationContextProto.State</c> и C# <c>LocationState</c> используют одну нумерацию:
        /// кэст напрямую не теряет ни одного значения энума.
        /// </summary>
        [Test]
        public void LocationContextProto_RoundTrip_StateValueMatchesCsharpEnum()
        {
            // Enum.GetValues enumerates every defined member of LocationState, so adding a member
            // automatically extends this check.
            foreach (LocationState state in System.Enum.GetValues(typeof(LocationState)))
            {
                var src = new LocationContextProto { State = (uint)state };
                LocationContextProto dst = LocationContextProto.Parser.ParseFrom(src.ToByteArray());
                Assert.That(dst.State, Is.EqualTo((uint)state),
                    $"LocationState.{state} ({(int)state}) должен round-trip'ить как proto.State == {(uint)state}");
            }
        }

        /// <summary>
        /// <c>ClientErrorProto.Reason</c> round-trip'ится как строка: ни один из 9 кодов отказа
        /// не теряется и не переименовывается в транспорте.
        /// </summary>
        [Test]
        [TestCase("already_have_active_contract")]
        [TestCase("not_on_station")]
        [TestCase("contract_not_found")]
        [TestCase("class_locked")]
        [TestCase("cargo_does_not_fit")]
        [TestCase("wrong_destination")]
        [TestCase("cargo_missing")]
        [TestCase("no_active_contract")]
        [TestCase("no_matching_active_contract")]
        public void ClientErrorProto_RoundTrip_AllReasonCodes(string reason)
        {
            // RequestKind and Detail are fixed across all cases. Only Reason varies, so a failure
            // points at the specific reason string.
            var src = new ClientErrorProto { RequestKind = 5, Reason = reason, Detail = "test detail" };
            ClientErrorProto dst = ClientErrorProto.Parser.ParseFrom(src.ToByteArray());
            Assert.That(dst.RequestKind, Is.EqualTo(5));
            Assert.That(dst.Reason, Is.EqualTo(reason));
            Assert.That(dst.Detail, Is.EqualTo("test detail"));
        }

        /// <summary>
        /// <see cref="PlayerSessionSnapshotProto"/> round-trip с непустым <c>active_contract</c>:
        /// message-поле <c>active_contract</c> (поле 3) — составной объект, присутствие кодируется
        /// самим set'ом message-типа; <c>wallet</c>/<c>cargo_hold</c>/<c>location_context</c> тоже
        /// message-поля.
        /// </summary>
        [Test]
        public void PlayerSessionSnapshotProto_RoundTrip_WithActiveContract()
        {
            // LocationContext is assigned even though its only field is the default 0. The message
            // therefore counts as present and is written as an empty entry. Without it,
            // dst.LocationContext would be null and the State assertion below would throw.
            var src = new PlayerSessionSnapshotProto
            {
                Wallet = new WalletProto { CreditsBalance = 100L, ContractsCompletedTotal = 1 },
                CargoHold = new CargoHoldProto
                {
                    Bay = new CargoBayProto { CapacityScu = 6f },
                },
                ActiveContract = new ActiveContractProto
                {
                    ContractId = 1u, Type = "cargo", CargoTypeId = "iron_ore", ScuTotal = 2f,
                    Reward = 200L, Level = "E",
                },
                LocationContext = new LocationContextProto { State = 0u },
                PilotName = "Alice",
                IsInFtue = false,
                SchemaVersion = 1u,
                AvailableContracts =
                {
                    new ContractCardProto { ContractId = 10u, Type = "cargo", Level = "E" },
                },
            };

            byte[] bytes = src.ToByteArray();
            PlayerSessionSnapshotProto dst = PlayerSessionSnapshotProto.Parser.ParseFrom(bytes);

            Assert.That(dst.Wallet, Is.Not.Null);
            Assert.That(dst.Wallet.CreditsBalance, Is.EqualTo(100L));
            Assert.That(dst.CargoHold, Is.Not.Null);
            Assert.That(dst.CargoHold.Bay.CapacityScu, Is.EqualTo(6f).Within(FloatTolerance));
            Assert.That(dst.ActiveContract, Is.Not.Null,
                "ActiveContract должен быть present (presence-семантика).");
            Assert.That(dst.ActiveContract.ContractId, Is.EqualTo(1));
            // The source set State to 0u. This assertion therefore holds only while
            // LocationState.InFlight has the underlying value 0.
            Assert.That(dst.LocationContext.State, Is.EqualTo((uint)LocationState.InFlight));
            // AvailableContracts is a repeated message field. Both the count and the first
            // element's id are checked, so losing or duplicating the entry fails.
            Assert.That(dst.AvailableContracts.Count, Is.EqualTo(1));
            Assert.That(dst.AvailableContracts[0].ContractId, Is.EqualTo(10));
            Assert.That(dst.PilotName, Is.EqualTo("Alice"));
            Assert.That(dst.IsInFtue, Is.False);
            Assert.That(dst.SchemaVersion, Is.EqualTo(1u));
        }

        /// <summary>
        /// Нет активного контракта: <c>active_contract</c> message-поле остаётся <c>null</c> после
        /// round-trip — без подставного «нулевого» контракта, который потребителю пришлось бы
        /// различать от «контракта 0».
        /// </summary>
        [Test]
        public void PlayerSessionSnapshotProto_RoundTrip_WithoutActiveContract()
        {
            // ActiveContract is deliberately never assigned. Every other message field is set,
            // which isolates the null result to that one field.
            var src = new PlayerSessionSnapshotProto
            {
                Wallet = new WalletProto { CreditsBalance = 0L },
                CargoHold = new CargoHoldProto
                {
                    Bay = new CargoBayProto { CapacityScu = 6f },
                },
                LocationContext = new LocationContextProto { State = 0u },
                PilotName = "Bob",
                IsInFtue = true,
                SchemaVersion = 1u,
            };

            byte[] bytes = src.ToByteArray();
            PlayerSessionSnapshotProto dst = PlayerSessionSnapshotProto.Parser.ParseFrom(bytes);

            // A parsed snapshot without tag 3 on the wire yields null here. A consumer can
            // therefore test for null instead of comparing against a contract id of 0.
            Assert.That(dst.ActiveContract, Is.Null,
                "ActiveContract не set ⇒ после round-trip остаётся null (proto3 optional message presence).");
            Assert.That(dst.IsInFtue, Is.True);
        }

        /// <summary>
        /// <c>AcceptContractRequestProto</c> round-trip: proto-формат обязан пронести оба поля
        /// (<c>contract_id</c> + <c>station_id</c>) без потерь.
        /// </summary>
        [Test]
        public void AcceptContractRequestProto_RoundTrip_BothFields()
        {
            // Both ids are non-zero, so losing either field would read back as 0 and fail the
            // matching assertion.
            var src = new AcceptContractRequestProto { ContractId = 7u, StationId = 1u };
            byte[] bytes = src.ToByteArray();
            AcceptContractRequestProto dst = AcceptContractRequestProto.Parser.ParseFrom(bytes);
            Assert.That(dst.ContractId, Is.EqualTo(7));
            Assert.That(dst.StationId, Is.EqualTo(1));
        }

        [Test]
        public void AbandonContractRequestProto_RoundTrip()
        {
            // A non-zero id is used because a zero would be omitted from the wire and read back as
            // 0 anyway, which would hide a lost field.
            var src = new AbandonContractRequestProto { ContractId = 99u };
            Assert.That(AbandonContractRequestProto.Parser.ParseFrom(src.ToByteArray()).ContractId,
                Is.EqualTo(99));
        }

        [Test]
        public void DeliverContractRequestProto_RoundTrip()
        {
            // As with the abandon request, a non-zero id makes a lost field detectable.
            var src = new DeliverContractRequestProto { ContractId = 123u };
            Assert.That(DeliverContractRequestProto.Parser.ParseFrom(src.ToByteArray()).ContractId,
                Is.EqualTo(123));
        }

        /// <summary>
        /// <c>ActiveContractProto</c> round-trip — все поля принятого контракта, включая момент принятия.
        /// </summary>
        [Test]
        public void ActiveContractProto_RoundTrip_AllFields()
        {
            // Deposit is 0 here, so its assertion passes whether or not the serializer writes the
            // zero. The other fields carry non-default values that must actually cross the wire.
            var src = new ActiveContractProto
            {
                ContractId = 42u,
                Type = "cargo",
                OriginSectorId = 1u,
                OriginStationId = 1u,
                DestinationSectorId = 3u,
                DestinationStationId = 2u,
                CargoTypeId = "potable_water",
                ScuTotal = 4f,
                Reward = 380L,
                Deposit = 0L,
                DeadlineGameTimeS = 900.0,
                AcceptedAtGameTimeS = 60.5,
                Level = "E",
                IsFtueStarter = true,
            };

            byte[] bytes = src.ToByteArray();
            ActiveContractProto dst = ActiveContractProto.Parser.ParseFrom(bytes);

            Assert.That(dst.ContractId, Is.EqualTo(42));
            Assert.That(dst.Type, Is.EqualTo("cargo"));
            Assert.That(dst.OriginSectorId, Is.EqualTo(1));
            Assert.That(dst.OriginStationId, Is.EqualTo(1));
            Assert.That(dst.DestinationSectorId, Is.EqualTo(3));
            Assert.That(dst.DestinationStationId, Is.EqualTo(2));
            Assert.That(dst.CargoTypeId, Is.EqualTo("potable_water"));
            Assert.That(dst.ScuTotal, Is.EqualTo(4f).Within(FloatTolerance));
            Assert.That(dst.Reward, Is.EqualTo(380));
            Assert.That(dst.Deposit, Is.EqualTo(0));
            // Double fields are compared with a tight 1e-9 tolerance, while float fields use
            // FloatTolerance, matching each field's precision.
            Assert.That(dst.DeadlineGameTimeS, Is.EqualTo(900.0).Within(1e-9));
            Assert.That(dst.AcceptedAtGameTimeS, Is.EqualTo(60.5).Within(1e-9));
            Assert.That(dst.Level, Is.EqualTo("E"));
            Assert.That(dst.IsFtueStarter, Is.True);
        }

        /// <summary>
        /// <c>ContractCardProto</c> round-trip — все 15 полей (включая
        /// <c>cargo_type_id</c>/<c>scu_total</c>).
        /// </summary>
        [Test]
        public void ContractCardProto_RoundTrip_AllFields()
        {
            // The two booleans are false and Deposit is 0, so those three assertions also pass
            // when nothing is written for them. The remaining twelve fields carry values that must
            // be encoded.
            var src = new ContractCardProto
            {
                ContractId = 7u,
                Type = "cargo",
                OriginSectorId = 4u,
                OriginStationId = 1u,
                DestinationSectorId = 1u,
                DestinationStationId = 3u,
                CargoTypeId = "iron_ore",
                ScuTotal = 6f,
                Reward = 500L,
                Deposit = 0L,
                DeadlineGameTimeS = 1200.0,
                Level = "E",
                IsClassLocked = false,
                IsFtueStarter = false,
                AuthorName = "NPC Smith",
            };

            byte[] bytes = src.ToByteArray();
            ContractCardProto dst = ContractCardProto.Parser.ParseFrom(bytes);

            Assert.That(dst.ContractId, Is.EqualTo(7));
            Assert.That(dst.Type, Is.EqualTo("cargo"));
            Assert.That(dst.OriginSectorId, Is.EqualTo(4));
            Assert.That(dst.OriginStationId, Is.EqualTo(1));
            Assert.That(dst.DestinationSectorId, Is.EqualTo(1));
            Assert.That(dst.DestinationStationId, Is.EqualTo(3));
            Assert.That(dst.CargoTypeId, Is.EqualTo("iron_ore"));
            Assert.That(dst.ScuTotal, Is.EqualTo(6f).Within(FloatTolerance));
            Assert.That(dst.Reward, Is.EqualTo(500));
            Assert.That(dst.Deposit, Is.EqualTo(0));
            Assert.That(dst.DeadlineGameTimeS, Is.EqualTo(1200.0).Within(1e-9));
            Assert.That(dst.Level, Is.EqualTo("E"));
            Assert.That(dst.IsClassLocked, Is.False);
            Assert.That(dst.IsFtueStarter, Is.False);
            Assert.That(dst.AuthorName, Is.EqualTo("NPC Smith"));
        }

        /// <summary>
        /// <c>CargoHoldProto</c> round-trip — один <c>bay</c> с <c>capacity_scu=6</c> и одним
        /// грузом в <c>contents</c>.
        /// </summary>
        [Test]
        public void CargoHoldProto_RoundTrip_SingleBay()
        {
            // Bay is assigned before Contents is used, because a message field on a fresh instance
            // is null, while the map inside a new CargoBayProto already exists.
            var src = new CargoHoldProto();
            src.Bay = new CargoBayProto { CapacityScu = 6f };
            // MapField.Add throws on a duplicate key, so each key may be added only once per map.
            src.Bay.Contents.Add("potable_water", 4f);
            byte[] bytes = src.ToByteArray();
            CargoHoldProto dst = CargoHoldProto.Parser.ParseFrom(bytes);
            Assert.That(dst.Bay, Is.Not.Null);
            Assert.That(dst.Bay.CapacityScu, Is.EqualTo(6f).Within(FloatTolerance));
            Assert.That(dst.Bay.Contents["potable_water"], Is.EqualTo(4f).Within(FloatTolerance));
        }

        /// <summary>
        /// <c>CargoBayProto</c> round-trip — одиночный трюм <c>6 SCU</c> с пустым контейнером грузов.
        /// </summary>
        [Test]
        public void CargoBayProto_RoundTrip_EmptyContents()
        {
            var src = new CargoBayProto { CapacityScu = 6f };
            byte[] bytes = src.ToByteArray();
            CargoBayProto dst = CargoBayProto.Parser.ParseFrom(bytes);
            Assert.That(dst.CapacityScu, Is.EqualTo(6f).Within(FloatTolerance));
            // Generated map fields are never null. A bay with no contents on the wire reads back
            // as an empty map, so callers can iterate without a null check.
            Assert.That(dst.Contents, Is.Not.Null);
            Assert.That(dst.Contents.Count, Is.EqualTo(0));
        }

        [Test]
        public void CargoBayProto_RoundTrip_MultipleEntries()
        {
            // Two distinct keys with different amounts, one of them fractional, show that map
            // entries keep their own values after the round trip.
            var src = new CargoBayProto { CapacityScu = 6f };
            src.Contents.Add("iron_ore", 2f);
            src.Contents.Add("potable_water", 3.5f);
            byte[] bytes = src.ToByteArray();
            CargoBayProto dst = CargoBayProto.Parser.ParseFrom(bytes);
            Assert.That(dst.Contents.Count, Is.EqualTo(2));
            Assert.That(dst.Contents["iron_ore"], Is.EqualTo(2f).Within(FloatTolerance));
            Assert.That(dst.Contents["potable_water"], Is.EqualTo(3.5f).Within(FloatTolerance));
        }

        /// <summary>
        /// <c>CargoBayProto</c> round-trip со всеми типами груза из
        /// <c>CargoBayInvariants.AllowedCargoTypeIds</c>: номенклатура грузов проходит proto без потерь.
        /// </summary>
        [Test]
        public void CargoBayProto_RoundTrip_AllCatalogCargoTypes()
        {
            var src = new CargoBayProto { CapacityScu = 12f };
            // Each catalog type gets a different amount, starting at 0.25 and rising by 0.5. With
            // the seven types asserted below, the amounts run 0.25, 0.75 and so on up to 3.25, so
            // values swapped between keys would fail the per-key check.
            float amount = 0.25f;
            foreach (string cargoTypeId in CargoBayInvariants.AllowedCargoTypeIds)
            {
                src.Contents.Add(cargoTypeId, amount);
                amount += 0.5f;
            }
            byte[] bytes = src.ToByteArray();
            CargoBayProto dst = CargoBayProto.Parser.ParseFrom(bytes);
            // The catalog size is pinned as well, so a change in the number of allowed cargo types
            // shows up in this test.
            Assert.That(CargoBayInvariants.AllowedCargoTypeIds.Count, Is.EqualTo(7),
                "cargo_catalog v0.7 §4 — 7 типов");
            Assert.That(dst.Contents.Count, Is.EqualTo(CargoBayInvariants.AllowedCargoTypeIds.Count));
            // The expected values are taken from the source map rather than recomputed, so the
            // check compares against exactly what was serialized.
            foreach (var pair in src.Contents)
            {
                Assert.That(dst.Contents[pair.Key], Is.EqualTo(pair.Value).Within(FloatTolerance),
                    $"round-trip обязан сохранить '{pair.Key}'");
            }
        }
    }
}
