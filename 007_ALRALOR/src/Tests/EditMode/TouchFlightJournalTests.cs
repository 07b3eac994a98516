/*
 * Boots the engine on a 1920 x 1080 screen with a browser URL set, builds the touch flight driver
 * and the flight HUD, and holds one touch for 40 frames so the input hub reports touch mode. It
 * then raises one journal event while capturing log messages and checks the JSON line written for
 * it. The global state it set is undone before the asserts, so a failing assert leaves none of it
 * behind.
 */
using ALRALOR.HUD;
using ALRALOR.Input;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ALRALOR.Tests.EditMode
{
    public sealed class TouchFlightJournalTests
    {
        // The page on the registry's diagnostic host: the shipped layout keeps its journal on, and the touch HUD that
        // Hud22Controller adds writes each journal event to the log.
        [Test]
        public void DiagnosticHostTouchFlight_LogsTheJournalEvent()
        {
            // The resources folder beside the test binaries supplies the shipped layout.
            EngineHost.ResourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");
            EngineHost.SetScreen(1920, 1080);
            EngineHost.Boot(typeof(EngineHost).Assembly);
            Application.absoluteURL = "http://localhost:8080/play/index.html";
            // The objects are created inside Build, so the variables are filled in only once that
            // callback has run.
            GameObject driver = null, hud = null;
            EngineHost.Build(() =>
            {
                driver = new GameObject("TouchFlight", typeof(TouchFlightDriver));
                hud = new GameObject("FlightHud", typeof(RectTransform), typeof(Canvas), typeof(Hud22Controller));
            });
            InputHost.EnableTouchscreen(true);
            InputHost.SetTouch(true, new Vector2(1620f, 260f));
            // Forty frames of 0.02 s give the held touch 0.8 s of play time before the mode is
            // read.
            for (int i = 0; i < 40; i++) EngineHost.RunFrame(0.02f);
            // The mode is captured here because the hub is reset below, before the asserts run.
            var mode = TouchInputHub.DeviceMode;
            var lines = new List<string>();
            Application.LogCallback keep = (message, _, _) => lines.Add(message);
            // The handler is attached only around the one event, so the lines collected are the
            // ones logged while it is raised.
            Application.logMessageReceived += keep;
            TouchInputHub.RaiseJournalEvent("dock_request");
            Application.logMessageReceived -= keep;
            InputHost.SetTouch(false, new Vector2(1620f, 260f));
            InputHost.EnableTouchscreen(false);
            UnityEngine.Object.DestroyImmediate(hud);
            UnityEngine.Object.DestroyImmediate(driver);
            Application.absoluteURL = "";
            // Resetting the hub last clears the touch state this test built up for later tests.
            TouchInputHub.ResetForTests();
            Assert.That(mode, Is.EqualTo(InputDeviceMode.Touch));
            Assert.That(lines, Has.Member("U2TOUCH {\"kind\":\"event\",\"name\":\"dock_request\"}"));
        }
    }
}
