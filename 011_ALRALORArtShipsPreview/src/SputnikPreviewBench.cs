/*
 * Drives a preview camera and a light panel, then measures frame rate once. Each Update moves the
 * camera on a timed circle around pivot until the first mouse press or scroll in TakeMouse. After
 * that the mouse orbits the camera for the rest of the run. The same Update sets the panel
 * channels from the same real-time clock and counts frames in a window that opens after a warm-up.
 * When the window reaches measureSeconds, the result is logged and shown by OnGUI. If the page
 * address contains "report", the Post coroutine also sends it; the measurement never restarts
 * after that.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;

namespace ALRALOR.Art.Ships.Preview
{
    /// <summary>
    /// Стенд предпросмотра: камера облетает объект, каждые 2 с на панели
    /// включается один канал огней, а главные плавно меняют яркость.
    /// После выдержки замеряется FPS; при "report" в адресе страницы
    /// результат отправляется на сервер рядом со страницей.
    /// </summary>
    public sealed class SputnikPreviewBench : MonoBehaviour
    {
        public Transform pivot;
        public float radius = 38f;
        public float height = 9f;
        public float orbitSeconds = 24f;
        public SputnikChannelPanel panel;

        public float warmupSeconds = 3f;
        public float measureSeconds = 20f;
        public string buildLabel = "";

        Camera cam;
        bool manual;          // пользователь взял камеру в руки
        /// <summary>
        /// Spherical camera state, used only once manual is set. TakeMouse seeds it from the
        /// automatic orbit so the camera does not jump.
        /// </summary>
        float yaw, pitch, distance;
        /// <summary>
        /// Negative means no measurement window is open yet.
        /// </summary>
        float measureStart = -1f;
        float warmupFrom;
        int frames;
        /// <summary>
        /// Negative until the first Update, so the gap check cannot fire on the first frame.
        /// </summary>
        float lastFrame = -1f;
        string result = "measuring…";
        bool reported;

        void Start()
        {
            cam = GetComponent<Camera>();
            // With no frame cap and vsync off, the frame count reflects rendering cost rather than
            // the display refresh limit.
            Application.targetFrameRate = -1; // без ограничения
            QualitySettings.vSyncCount = 0;
        }

        void Update()
        {
            var now = Time.realtimeSinceStartup;

            if (pivot != null)
            {
                // One full turn per orbitSeconds of real time. With 24 s, at 6 s the angle is π/2
                // and the camera sits radius along +X at height above pivot.
                var angle = now / orbitSeconds * Mathf.PI * 2f;
                TakeMouse(angle);
                if (!manual)
                {
                    transform.position = pivot.position
                        + new Vector3(Mathf.Sin(angle) * radius, height, Mathf.Cos(angle) * radius);
                }
                else
                {
                    // This is the spherical form that the seed in TakeMouse inverts, so the first
                    // manual frame reproduces the automatic position.
                    var y = yaw * Mathf.Deg2Rad;
                    var p = pitch * Mathf.Deg2Rad;
                    transform.position = pivot.position + new Vector3(
                        Mathf.Sin(y) * Mathf.Cos(p), Mathf.Sin(p), Mathf.Cos(y) * Mathf.Cos(p)) * distance;
                }
                transform.LookAt(pivot.position);
            }

            if (panel != null)
            {
                // каждые 2 с один канал: 0 — ретро, 1 — правый страйф,
                // 2 — левый страйф, 3 — поворот вправо, 4 — влево, 5 — аварийка;
                // главные всё время меняют яркость.
                var step = Mathf.FloorToInt(now / 2f) % 6;
                // The sine term spans ±0.225, so main brightness swings between 0.545 and 0.995.
                panel.main = 0.55f + 0.45f * Mathf.Sin(now * 0.7f) * 0.5f + 0.22f;
                panel.retro = step == 0 ? 1 : 0;
                panel.rightStrafe = step == 1 ? 1 : 0;
                panel.leftStrafe = step == 2 ? 1 : 0;
                panel.rightTurn = step == 3 ? 1 : 0;
                panel.leftTurn = step == 4 ? 1 : 0;
                panel.headlights = 1f;
                panel.hazard = step == 5 ? 1 : 0;
            }

            // фоновая вкладка или переключение окна: разрыв кадра — это не FPS,
            // перезапускаем окно замера с новой выдержкой
            if (lastFrame >= 0f && now - lastFrame > 0.5f && !reported)
            {
                // Moving warmupFrom as well makes the next window wait a full warmupSeconds after
                // the stall.
                measureStart = -1f;
                warmupFrom = now;
            }

            lastFrame = now;

            // Opens the window once. frames is zeroed here and then counted on this same frame
            // below.
            if (now - warmupFrom >= warmupSeconds && measureStart < 0f)
            {
                measureStart = now;
                frames = 0;
            }

            if (measureStart >= 0f && !reported)
            {
                frames++;
                var span = now - measureStart;
                if (span >= measureSeconds)
                {
                    // Example: 1200 frames over 20.0 s gives FPS 60.0.
                    var fps = frames / span;
                    result = $"FPS {fps:F1} ({frames} frames in {span:F1} s), " +
                             $"{Screen.width}x{Screen.height}, {SystemInfo.graphicsDeviceName}";
                    // Once reported is set, counting and the gap reset both stop for good, so the
                    // logged result and at most one post are final.
                    reported = true;
                    Debug.Log($"[SputnikBench] {result}");

                    // Any occurrence of "report" anywhere in the full address, path or query,
                    // enables the post.
                    if (Application.absoluteURL.Contains("report"))
                    {
                        StartCoroutine(Post(fps, frames, span));
                    }
                }
            }
        }

        // Любая кнопка мыши — орбита, колесо — зум; до первого жеста
        // камера сама облетает объект по кругу.
        void TakeMouse(float autoAngle)
        {
            var mouse = Mouse.current;
            if (mouse == null)
            {
                return;
            }

            var pressed = mouse.leftButton.isPressed || mouse.rightButton.isPressed ||
                          mouse.middleButton.isPressed;
            var scroll = mouse.scroll.ReadValue().y;

            if (!pressed && Mathf.Abs(scroll) < 0.01f)
            {
                return;
            }

            if (!manual)
            {
                manual = true;
                // Seeds the spherical values from the automatic position. With radius 38 and
                // height 9, pitch ≈ 13.3° and distance ≈ 39.05, which is exactly where the circle
                // had the camera.
                yaw = autoAngle * Mathf.Rad2Deg;
                pitch = Mathf.Atan2(height, radius) * Mathf.Rad2Deg;
                distance = Mathf.Sqrt(radius * radius + height * height);
            }

            if (pressed)
            {
                var d = mouse.delta.ReadValue();
                yaw += d.x * 0.25f;
                pitch = Mathf.Clamp(pitch - d.y * 0.25f, -85f, 85f);
            }

            if (Mathf.Abs(scroll) >= 0.01f)
            {
                // One notch in multiplies by 0.9 and one notch out by about 1/0.9, so in then out
                // returns to nearly the same distance. The result is kept between 8 and 300.
                distance = Mathf.Clamp(distance * (scroll > 0 ? 0.9f : 1.1111112f), 8f, 300f);
            }
        }

        System.Collections.IEnumerator Post(float fps, int n, float span)
        {
            var url = Application.absoluteURL;
            var query = url.IndexOf('?');
            // Keeps the address up to its query. Unless that already ends with a slash, it then
            // cuts back to the last slash, dropping a page file name so "fps" is posted beside the
            // page.
            var root = query >= 0 ? url.Substring(0, query) : url;
            if (!root.EndsWith("/"))
            {
                root = root.Substring(0, root.LastIndexOf('/') + 1);
            }

            // The JSON is built by hand with invariant-culture numbers so decimals stay dots.
            // Double quotes in the GPU name become single quotes so they cannot end the string
            // early.
            var body = "{\"fps\":" + fps.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                     + ",\"frames\":" + n + ",\"seconds\":"
                     + span.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                     + ",\"screen\":\"" + Screen.width + "x" + Screen.height + "\""
                     + ",\"gpu\":\"" + SystemInfo.graphicsDeviceName.Replace("\"", "'") + "\"}";

            using (var req = new UnityWebRequest(root + "fps", "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                // The response is not inspected; the request is disposed after the send completes
                // and the coroutine resumes.
                yield return req.SendWebRequest();
            }
        }

        void OnGUI()
        {
            GUI.Label(new Rect(12, 10, 1200, 24),
                       "Severin Sputnik " + buildLabel + " — preview. " + result);
            GUI.Label(new Rect(12, 30, 1200, 24),
                       "Hold a mouse button and drag to orbit, wheel to zoom.");
        }
    }
}
