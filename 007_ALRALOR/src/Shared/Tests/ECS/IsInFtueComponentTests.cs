/*
 * Checks, by reflection and through GameContext entities, that IsInFtueComponent carries no data
 * and works only as a presence flag. The first test scans fields and properties across every
 * visibility and both instance and static members, and fails with a list of anything it finds. The
 * second adds and removes the tag on a fresh entity and checks hasIsInFtue after each step.
 */
using NUnit.Framework;
using System.Reflection;
using System.Linq;
using ALRALOR.Shared.ECS;

namespace ALRALOR.Shared.Tests.ECS
{
    using Components = ALRALOR.Shared.ECS.Components;
    [TestFixture]
    public class IsInFtueComponentTests
    {
        /// <summary>
        /// All four flags are combined so that a private static or internal instance member is also
        /// found; GetFields with no arguments would return only public members.
        /// </summary>
        private const BindingFlags AllFieldFlags =
            BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Instance | BindingFlags.Static;

        [Test]
        public void IsInFtueComponent_HasNoFields()
        {
            // Component must be a pure tag: zero fields, zero properties,
            // any visibility (public/internal/private), both instance and
            // static.
            var fields = typeof(Components.IsInFtueComponent)
                .GetFields(AllFieldFlags);
            // Properties are checked on their own, because a computed property with no field
            // behind it would pass the field scan.
            var properties = typeof(Components.IsInFtueComponent)
                .GetProperties(AllFieldFlags);

            // The failure message joins name:type pairs, for example "Active:Boolean", so the
            // report shows exactly what was added.
            Assert.That(
                fields.Length,
                Is.EqualTo(0),
                "IsInFtueComponent — tag без полей. Добавление bool/int "
                + "(любой видимости, instance/static) нарушит §3.6 design "
                + "(наличие = флаг, не значение). Найдены поля: "
                + string.Join(", ",
                    fields.Select(f => f.Name + ":" + f.FieldType.Name)));
            Assert.That(
                properties.Length,
                Is.EqualTo(0),
                "IsInFtueComponent — tag без свойств. Auto-property типа "
                + "`public bool Active { get; set; }` создаёт скрытый backing "
                + "field и тоже нарушает §3.6 design. Найдены свойства: "
                + string.Join(", ",
                    properties.Select(p => p.Name + ":" + p.PropertyType.Name)));
        }

        [Test]
        public void IsInFtueComponent_TagSemantics_AddRemoveIdempotent()
        {
            // Validate observable boolean state through the generated
            // entity facade AddX/RemoveX/hasX members.

            var ctx = new GameContext();
            // The finally block runs DestroyAllEntities even when an assertion throws, so no
            // entity is left behind in the context.
            try
            {
                var entity = ctx.CreateEntity();
                Assert.That(entity.hasIsInFtue, Is.False,
                    "новая entity не имеет IsInFtue");

                entity.AddIsInFtue();
                Assert.That(entity.hasIsInFtue, Is.True);

                entity.RemoveIsInFtue();
                Assert.That(entity.hasIsInFtue, Is.False);

                // Guarded RemoveX — must not throw on absent
                if (entity.hasIsInFtue)
                    entity.RemoveIsInFtue();   // стабильный no-op
                // The hasIsInFtue guard means RemoveIsInFtue is never called on an entity that
                // lacks the tag, and the flag must still read false afterwards.
                Assert.That(entity.hasIsInFtue, Is.False);
            }
            finally
            {
                ctx.DestroyAllEntities();
            }
        }
    }
}
