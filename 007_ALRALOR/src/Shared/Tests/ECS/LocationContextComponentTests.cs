/*
 * Pins the default shape of LocationContextComponent and the numbering of LocationState. A new
 * component must read InFlight, station 0 and a zero timestamp. The enum must hold exactly four
 * values numbered 0 to 3 with InFlight first, so that a zeroed value means in flight.
 */
using NUnit.Framework;
using System;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.Tests.ECS
{
    using Components = ALRALOR.Shared.ECS.Components;
    [TestFixture]
    public class LocationContextComponentTests
    {
        [Test]
        public void LocationContext_Defaults_StateInFlight_StationZero()
        {
            // Defaults: InFlight, StationIdOrZero=0, EnteredStateAtMs=0.0.

            var ctx = new Components.LocationContextComponent();
            // This default holds only while InFlight stays at 0, which the last test enforces.
            Assert.That(ctx.State, Is.EqualTo(LocationState.InFlight));
            Assert.That(ctx.StationIdOrZero, Is.EqualTo(0));
            Assert.That(ctx.EnteredStateAtMs, Is.EqualTo(0.0));
        }

        [Test]
        public void LocationState_Enum_HasExactly4Values()
        {
            // 4 values per §3.6 design (InFlight, Docking, Docked, Undocking)
            var values = Enum.GetValues(typeof(LocationState));
            // Adding a fifth member fails here even when the first four keep their numbers.
            Assert.That(values.Length, Is.EqualTo(4));
            Assert.That((int)LocationState.InFlight, Is.EqualTo(0));
            Assert.That((int)LocationState.Docking, Is.EqualTo(1));
            Assert.That((int)LocationState.Docked, Is.EqualTo(2));
            Assert.That((int)LocationState.Undocking, Is.EqualTo(3));
        }

        [Test]
        public void LocationState_DefaultValue_IsInFlight()
        {
            // New ships start outside any station. If someone reorders
            // the enum and puts InFlight at index != 0, this fails.
            var defaultState = (LocationState)0;
            // Zero is what an unset LocationState field holds, so this checks what an
            // uninitialised ship reports.
            Assert.That(defaultState, Is.EqualTo(LocationState.InFlight));
        }
    }
}
