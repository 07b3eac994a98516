/*
 * Builds a ship with three LOD levels, each with a blank renderer, binds a render comparison to
 * it, and checks that clicking the B mode button by its caption switches the comparison to mode 1.
 * The first RunFrame draws the buttons so the caption can be found. The second lets the click take
 * effect before the mode is read. The comparison and the ship are destroyed separately because
 * each is its own GameObject.
 */
using ALRALOR.Art.Ships.Preview;
using UnityEngine;

namespace ALRALOR.Tests.EditMode
{
    public sealed class SputnikRenderComparisonOnGuiTests
    {
        // The comparison's mode buttons are OnGUI buttons: one frame draws them, a click by caption presses B in the
        // next frame's OnGUI pass.
        [Test]
        public void ModeButtonClickedByCaption_SwitchesToTheNewShader()
        {
            EngineHost.Boot(typeof(EngineHost).Assembly);
            var ship = new GameObject("Sputnik");
            var bodies = new Renderer[3];
            for (int i = 0; i < 3; i++)
            {
                var body = new GameObject("SeverinSputnik_LOD" + i);
                body.transform.SetParent(ship.transform, false);
                bodies[i] = body.AddComponent<MeshRenderer>();
            }
            // The thresholds fall from 0.35 to 0.1 to 0. Each level gets one renderer, in the
            // order the bodies were created.
            ship.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.35f, new[] { bodies[0] }), new LOD(0.1f, new[] { bodies[1] }), new LOD(0f, new[] { bodies[2] }) });
            // Each call makes a new material, so Bind receives four separate instances.
            Material Blank() => new Material(Shader.Find("Hidden/InternalErrorShader"));
            var comparison = new GameObject("RenderComparison").AddComponent<SputnikRenderComparison>();
            comparison.Bind(ship, new[] { Blank(), Blank(), Blank() }, new[] { new Mesh(), new Mesh() }, Blank());
            try
            {
                EngineHost.RunFrame(1f / 60f);
                Assert.That(UiHost.Click("B: new shader / outline OFF"), Is.True);
                EngineHost.RunFrame(1f / 60f);
                // Mode 1 is the B mode named in the clicked caption.
                Assert.That(comparison.Mode, Is.EqualTo(1));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(comparison.gameObject);
                UnityEngine.Object.DestroyImmediate(ship);
            }
        }
    }
}
