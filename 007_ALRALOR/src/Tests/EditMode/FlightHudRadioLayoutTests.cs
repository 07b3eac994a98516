/*
 * Edit-mode tests that boot a headless engine host, load HUD layouts from the Resources folder
 * under the test output directory, and check the radio tuner's tap zones, a module row's stale tag
 * and SVG path flattening. The engine tests set ResourcesPath before Boot, build objects, and read
 * the values under test into locals. The tuner tests then destroy their objects before asserting,
 * so a failed assertion leaves nothing behind in the scene.
 */
using System.Reflection;
using ALRALOR.HUD;
using ALRALOR.Tuner;
using UnityEngine;
using UnityEngine.UIElements;

namespace ALRALOR.Tests.EditMode
{
    public sealed class FlightHudRadioLayoutTests
    {
        [Test]
        public void FlightHudLayout_PlacesTheRadioPanelTapZones()
        {
            // The path must be set before Boot, so that the Resources.Load calls below find the
            // Hud22 layout and module templates.
            EngineHost.ResourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");
            // The fixed 1920×1080 screen gives the layout a known area to place the tap zones in.
            EngineHost.SetScreen(1920, 1080);
            EngineHost.Boot(typeof(EngineHost).Assembly);
            U2TunerPanelController tuner = null;
            GameObject hud = null;
            EngineHost.Build(() =>
            {
                hud = new GameObject("FlightHud", typeof(RectTransform), typeof(Canvas));
                var panel = new GameObject("TunerPanel", typeof(RectTransform));
                panel.transform.SetParent(hud.transform, false);
                tuner = panel.AddComponent<U2TunerPanelController>();
                var controller = hud.AddComponent<Hud22Controller>();
                // Set writes the controller's non-public fields by reflection; if a field is
                // renamed, GetField returns null and SetValue throws a NullReferenceException.
                void Set(string field, object value) => typeof(Hud22Controller)
                    .GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(controller, value);
                Set("layout", Resources.Load<VisualTreeAsset>("UI/Hud22/Hud22"));
                Set("moduleTemplate", Resources.Load<VisualTreeAsset>("UI/Hud22/Hud22Module"));
                Set("panelSettings", ScriptableObject.CreateInstance<PanelSettings>());
            });
            // The positions are read after Build returns and before the HUD is destroyed, because
            // destroying the HUD also destroys the tap zones.
            var previous = ((RectTransform)tuner.Internal_PrevTap.transform).anchoredPosition;
            var next = ((RectTransform)tuner.Internal_NextTap.transform).anchoredPosition;
            UnityEngine.Object.DestroyImmediate(hud);
            // Not laid out, every zone sits at one point; laid out, next is right of previous.
            Assert.That(next.x, Is.GreaterThan(previous.x));
        }

        // A stale module row shows its output tag, so the stale marker can be seen.
        [Test]
        public void ModuleRow_Stale_ShowsStaleTag()
        {
            EngineHost.ResourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");
            EngineHost.Boot(typeof(EngineHost).Assembly);
            var module = new ModuleDiagnosticsController(Resources.Load<VisualTreeAsset>("UI/Hud22/Hud22Module"), _ => { });
            module.Render(new Hud22ModuleRow { Id = "m", Name = "ENGINE", OutputTag = "OUTPUT", OutputText = "80%", IsStale = true }, 0, 2);
            var tag = module.Root.Q<Label>("output-tag");

            // The stale flag appends " · STALE" to the tag text, and the tag must also be visible,
            // not just updated.
            Assert.That(tag.text, Is.EqualTo("OUTPUT · STALE"));
            Assert.That(tag.resolvedStyle.visibility, Is.EqualTo(Visibility.Visible));
        }

        // Multi-line SVG path data: a newline follows each close command.
        [Test]
        public void VectorPath_NewlineAfterClose_FlattensEveryRing()
        {
            // Two closed squares and a trailing newline: a count of exactly 2 shows that the
            // second ring is kept and the trailing newline adds no empty ring.
            var rings = HudVectorCanvas.Flatten("M0 0 L4 0 L4 4 Z\nM8 8 L9 8 L9 9 Z\n");

            Assert.That(rings.Count, Is.EqualTo(2));
        }

        // A comms broadcast hides the station arrows; back on the station they take taps again.
        [Test]
        public void TunerBackFromComms_StationArrowsTakeTaps()
        {
            EngineHost.ResourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");
            EngineHost.Boot(typeof(EngineHost).Assembly);
            var panel = new GameObject("TunerPanel", typeof(RectTransform));
            var tuner = panel.AddComponent<U2TunerPanelController>();
            tuner.InstallHud22();
            // Only the panel context varies between states; every other field is blank, zero or
            // false.
            TunerDisplayState State(TunerPanelContext context) => new(TunerChannelState.Radio, "", "", "", 0f, false, 0f, false,
                panel: new TunerPanelContent(context, "", "", "", ""));
            // Rendering Dispatcher and then Music checks the arrows after a context switch, not
            // only on the first render.
            tuner.Internal_Render(State(TunerPanelContext.Dispatcher));
            tuner.Internal_Render(State(TunerPanelContext.Music));
            bool raycast = tuner.Internal_PrevTap.GetComponent<UnityEngine.UI.Image>().raycastTarget;
            UnityEngine.Object.DestroyImmediate(panel);

            Assert.That(raycast, Is.True);
        }
    }
}
