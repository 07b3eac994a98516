/*
 * Checks that ControlContextFence accepts only the most recently confirmed context, and that
 * switching the first key succeeds only when Confirm's last argument is true.
 */
using NUnit.Framework;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.Tests.Personal
{
    [TestFixture]
    public sealed class F1ControlFenceTests
    {
        [Test]
        public void ConfirmedContext_RejectsOldShipAndOldSession()
        {
            var fence = new ControlContextFence();
            Assert.That(fence.Confirm("first", 1, "A", true), Is.True);
            // A false last argument still advances the context when the first key stays "first"
            // and the number rises from 1 to 2.
            Assert.That(fence.Confirm("first", 2, "B", false), Is.True);

            Assert.That(fence.Accepts("first", 1, "A"), Is.False);
            Assert.That(fence.Accepts("second", 2, "B"), Is.False);
            // A new first key with false is refused.
            Assert.That(fence.Confirm("second", 3, "C", false), Is.False);
            // Going back to the earlier number is refused.
            Assert.That(fence.Confirm("first", 1, "A", false), Is.False);
            Assert.That(fence.Accepts("first", 2, "B"), Is.True);
        }

        [Test]
        public void FreshHandshake_CanStartDifferentGeneration()
        {
            var fence = new ControlContextFence();
            fence.Confirm("first", 12, "A", true);

            // Passing true lets "second" start over at number 1, below the earlier 12.
            Assert.That(fence.Confirm("second", 1, "B", true), Is.True);
            Assert.That(fence.Accepts("first", 12, "A"), Is.False);
            Assert.That(fence.Accepts("second", 1, "B"), Is.True);
        }
    }
}
