using ALRALOR.Input;
using UnityEngine;

namespace ALRALOR.Tests.EditMode
{
    public sealed class TouchFlightSteeringTests
    {
        // The shipped right-handed layout (TC-A-R): its areas are mirrored, so the stick authored on the left is on the
        // right edge and the strip authored on the right is on the left; contacts go through the router as
        // TouchFlightDriver sends them.
        [Test]
        public void RightHandedLayout_FingerUpOnTheRightThrusts_FingerLeftOnTheLeftTurns()
        {
            var layout = new TouchLayoutData
            {
                MainStickSide = TouchSide.Right, YawSensitivity = 1f,
                MoveArea = new TouchArea(TouchSide.Left, 0f, 0f, 600f, 520f), YawArea = new TouchArea(TouchSide.Right, 0f, 0f, 600f, 520f),
                Move = new TouchAxisTuning(120f, 0.1f, 1.5f), Yaw = new TouchAxisTuning(160f, 0.08f, 1.2f),
            };
            var core = new TouchFlightCore(layout, new Vector2(1920f, 1080f));
            var router = new TouchContactRouter();
            var context = new TouchBeginContext(true, false, false);
            router.Route(core, new[]
            {
                new TouchContact(1, TouchContactPhase.Began, new Vector2(1620f, 260f)),
                new TouchContact(2, TouchContactPhase.Began, new Vector2(300f, 260f)),
            }, _ => context);
            router.Route(core, new[]
            {
                new TouchContact(1, TouchContactPhase.Moved, new Vector2(1620f, 380f)),
                new TouchContact(2, TouchContactPhase.Moved, new Vector2(220f, 260f)),
            }, _ => context);

            var frame = core.Frame;
            Assert.That(frame.Thrust, Is.EqualTo(1f).Within(1e-5f));
            Assert.That(frame.StrafeX, Is.EqualTo(0f).Within(1e-5f));
            Assert.That(frame.YawHeld, Is.True);
            // Half the strip's travel: past the 0.08 dead zone, on the 1.2 curve.
            Assert.That(frame.YawFraction, Is.EqualTo(-(float)System.Math.Pow((0.5 - 0.08) / 0.92, 1.2)).Within(1e-5f));
        }

        // A third camera finger joins a pinch and lifts again; when the second lifts too, the last finger orbits.
        [Test]
        public void ThirdCameraFingerLifted_LastFingerLeftOrbits()
        {
            var core = new TouchFlightCore(new TouchLayoutData(), new Vector2(1920f, 1080f));
            var context = new TouchBeginContext(false, false, false);
            core.BeginTouch(1, new Vector2(800f, 500f), context);
            core.BeginTouch(2, new Vector2(1100f, 500f), context);
            core.BeginTouch(3, new Vector2(950f, 800f), context);
            core.EndTouch(3);
            core.EndTouch(2);

            Assert.That(core.CameraOrbit.Active && !core.CameraOrbit.Paused, Is.True);
        }
    }
}
