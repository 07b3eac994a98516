/*
 * Checks that a new PilotIdentityComponent starts with an empty name and Guid.Empty, and that both
 * fields keep values assigned through an object initializer.
 */
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// Тесты для PilotIdentityComponent (имя пилота + GUID-якорь).
    /// </summary>
    [TestFixture]
    public class PilotIdentityComponentTests
    {
        [Test]
        public void PilotIdentity_Defaults_EmptyNameZeroGuid()
        {
            // Arrange
            PilotIdentityComponent identity = new PilotIdentityComponent();

            // Assert
            Assert.That(identity.PilotName, Is.EqualTo(string.Empty), "identity.PilotName");
            // The default is Guid.Empty, not a generated GUID, so code needing a session GUID must
            // assign one.
            Assert.That(identity.SessionGuid, Is.EqualTo(System.Guid.Empty), "identity.SessionGuid");
        }

        [Test]
        public void PilotIdentity_SessionGuid_CanBeSet()
        {
            // A freshly generated GUID keeps the assertion from passing by accident on the
            // Guid.Empty default.
            System.Guid guid = System.Guid.NewGuid();
            PilotIdentityComponent identity = new PilotIdentityComponent
            {
                PilotName = "Тестовый пилот",
                SessionGuid = guid
            };

            Assert.That(identity.PilotName, Is.EqualTo("Тестовый пилот"), "identity.PilotName");
            Assert.That(identity.SessionGuid, Is.EqualTo(guid), "identity.SessionGuid");
        }
    }
}
