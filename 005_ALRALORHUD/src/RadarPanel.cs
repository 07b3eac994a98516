/*
 * Draws a top-down radar on a Unity UI panel in two layers, with an object pool for each. On a
 * timer, Update calls Render, which reads the observer's predicted pose and projects every known
 * remote entity, asteroid and station within range into pooled navigation-mark images.
 * RenderActive draws the separate layer of active echoes from a bound IRadarPresentationSource and
 * sets the status and range labels. RadarPresentationState turns a set of sensor flags into what
 * may be shown or done, and RadarProjection does the shared math that turns a world position into
 * a point on the radar circle.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ALRALOR.Network;
using ALRALOR.Network.World;
using ALRALOR.Physics;
using ALRALOR.Physics.Prediction;
using TMPro;
using UnityEngine.InputSystem;
namespace ALRALOR.HUD
{
    /// <summary>
    /// The component lays out its own status label and tap target in Awake, so it must sit on the
    /// radar's UI object; Title and Range child objects are looked up by name.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RadarPanel : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("Сетевой bootstrap — источник реестра типов, сглаживателя, render-store и адаптивного буфера. Если null — Awake() ищет.")]
        [SerializeField] private NetworkBootstrap bootstrap;
        [Tooltip("Источник позы наблюдателя (PredictionEngine через Predictor). Если null — Awake() ищет в сцене.")]
        [SerializeField] private PilotInputController pilot;
        [Tooltip("Круглый контейнер, внутри которого размещаются blip'ы. Его половина ширины — пиксельный радиус радара.")]
        [SerializeField] private RectTransform radarArea;
        [Tooltip("Префаб одной точки радара (UI Image). Клонируется в пул.")]
        [SerializeField] private Image blipPrefab;
        [Tooltip("Вращающийся указатель севера: контейнер с линией и буквой N. При повороте корабля контейнер крутится на observerHeading, линия+N остаются в направлении мирового севера на радаре.")]
        [SerializeField] private RectTransform northPointer;

        [Header("Parameters")]
        [Tooltip("Радиус охвата радара в метрах. Объекты дальше не рисуются. Согласован с HUD-меткой '5 km' в v18 (external review iter 2, Reviewer A GPT-5.5 finding: было 2000, метка показывала 5 km — объекты 2-5 км обрезались, но HUD утверждал, что они видны).")]
        [SerializeField] private float rangeMeters = 5000f;
        [Tooltip("Период обновления, с.")]
        [SerializeField] private float refreshIntervalS = 0.1f;

        [Header("Blip palette")]
        [Tooltip("Цвет точки станции.")]
        [SerializeField] private Color stationColor = new Color(0.4f, 0.7f, 0.95f);
        [Tooltip("Цвет точки неподвижного «Стрижа» (корабль-ориентир).")]
        [SerializeField] private Color inactiveShipColor = new Color(0.85f, 0.8f, 0.45f);
        [Tooltip("Цвет точки другого корабля.")]
        [SerializeField] private Color otherShipColor = new Color(0.9f, 0.5f, 0.4f);
        [Tooltip("Цвет точки астероида.")]
        [SerializeField] private Color asteroidColor = new Color(0.62f, 0.6f, 0.56f);

        /// <summary>
        /// Navigation marks from Render, reused by index each refresh; entries past usedBlips are
        /// hidden, not destroyed.
        /// </summary>
        private readonly List<Image> blipPool = new List<Image>(32);
        /// <summary>
        /// A separate pool for active echoes, so Render and RenderActive each hide only their own
        /// images.
        /// </summary>
        private readonly List<Image> activeTrackPool = new();
        /// <summary>
        /// Count of pool entries used in the current Render pass; AcquireBlip increments it and
        /// HideUnusedBlips starts from it.
        /// </summary>
        private int usedBlips;
        private TextMeshProUGUI statusText;
        private IRadarPresentationSource activeSource;
        public IRadarPresentationSource ActiveSource => activeSource;
        public int NavigationMarkCount => usedBlips;
        public int ActiveTrackCount { get; private set; }
        /// <summary>
        /// Moves the Changed subscription from the old source to the new one, then renders at once.
        /// Binding the same source twice still leaves a single handler, and binding null clears the
        /// echoes and shows "NO DATA".
        /// </summary>
        public void BindPresentationSource(IRadarPresentationSource source)
        {
            if (activeSource != null) activeSource.Changed -= RenderActive;
            activeSource = source;
            if (activeSource != null) activeSource.Changed += RenderActive;
            RenderActive();
        }
        /// <summary>
        /// The state is checked first, so the source's own TryPulse is never reached while the
        /// panel is disabled or the state forbids a pulse.
        /// </summary>
        public bool TryPulse()
        {
            return isActiveAndEnabled && activeSource?.State?.CanPulse == true && activeSource.TryPulse();
        }
        /// <summary>
        /// Re-resolves the pulse input whenever the active pilot changes, and once on enable for
        /// the current pilot.
        /// </summary>
        private void OnEnable() { PilotInputController.ActivePilotChanged += BindPulseAction; BindPulseAction(); }
        private void OnDisable() { PilotInputController.ActivePilotChanged -= BindPulseAction; if (pulseAction != null) pulseAction.performed -= OnPulse; pulseAction = null; }
        private void OnDestroy() { if (activeSource != null) activeSource.Changed -= RenderActive; }
        /// <summary>
        /// Detaches from the previous action before the lookup, so a pilot switch never leaves two
        /// actions firing OnPulse; a missing "Flight/RadarPulse" action gives null instead of an
        /// exception.
        /// </summary>
        private void BindPulseAction() { if (pulseAction != null) pulseAction.performed -= OnPulse; pulseAction = PilotInputController.ActivePilot?.ResolvedInputActionsForSiblingComponents?.FindAction("Flight/RadarPulse", throwIfNotFound: false); if (pulseAction != null) pulseAction.performed += OnPulse; }
        private void OnPulse(InputAction.CallbackContext _) => TryPulse();
        private void Awake()
        {
            if (bootstrap == null) bootstrap = UnityEngine.Object.FindFirstObjectByType<NetworkBootstrap>();
            if (pilot == null) pilot = UnityEngine.Object.FindFirstObjectByType<PilotInputController>();
            if (radarArea == null) radarArea = GetComponent<RectTransform>();
            // Starting the timer at the interval makes the first Update render immediately instead
            // of after one period.
            refreshTimer = refreshIntervalS;
            var status = new GameObject("RadarStatus", typeof(RectTransform), typeof(TextMeshProUGUI)); status.transform.SetParent(transform,false); statusText=status.GetComponent<TextMeshProUGUI>(); statusText.font=HudTypography.LoadMono(null); statusText.fontSize=15.272728f; statusText.color=UnityEngine.Resources.Load<HudPalette>(nameof(HudPalette)).AmberDim; statusText.alignment=TextAlignmentOptions.Center; statusText.raycastTarget=false;
            // This centered placement only holds when LayoutStatus finds no Title or Range child;
            // otherwise LayoutStatus overrides it.
            var r=statusText.rectTransform; r.pivot=r.anchorMax=r.anchorMin=new Vector2(.5f,1f); r.anchoredPosition=new Vector2(0,-48); r.sizeDelta=new Vector2(116,16)*2.1818182f; statusText.text="NO DATA";LayoutStatus();
            // The invisible tap area covers the whole radar circle; RenderActive shows it only
            // while the state allows a pulse.
            var tapGo = new GameObject("RadarPulseTap", typeof(RectTransform), typeof(Image), typeof(TouchTapTarget)); tapGo.transform.SetParent(radarArea,false); var tap = (RectTransform)tapGo.transform; tap.anchorMin=Vector2.zero; tap.anchorMax=Vector2.one; tap.offsetMin=tap.offsetMax=Vector2.zero; tapGo.GetComponent<Image>().color=Color.clear; pulseTap=tapGo.GetComponent<TouchTapTarget>(); pulseTap.Tapped += () => TryPulse();
            RenderActive();
            if (GetComponent<TouchMenuButton>()==null) gameObject.AddComponent<TouchMenuButton>();
        }
        private float refreshTimer;
        private TouchTapTarget pulseTap; private InputAction pulseAction;
        private PredictionEngine predictionEngine;
        private void Update()
        {
            // Unscaled time keeps the radar refreshing while the game's time scale is paused or
            // slowed.
            refreshTimer += Time.unscaledDeltaTime;
            if (refreshTimer < refreshIntervalS) return;
            refreshTimer = 0f;
            Render();
        }
        private void Render()
        {
            // The counter is reset before any early return, so each failed check below hides every
            // navigation mark from the previous pass.
            usedBlips = 0; RenderStatus(observerReady: false);
            if (bootstrap == null || radarArea == null || blipPrefab == null) { HideUnusedBlips(); return; }
            var kinds = bootstrap.EntityKinds;
            var smoother = bootstrap.RemoteSmoother;
            if (kinds == null || smoother == null) { HideUnusedBlips(); return; }
            if (pilot == null) pilot = UnityEngine.Object.FindFirstObjectByType<PilotInputController>();
            if (predictionEngine == null && pilot != null) predictionEngine = pilot.Predictor;
            // Without an initialized prediction engine there is no observer pose, so nothing is
            // projected.
            if (predictionEngine == null || !predictionEngine.IsInitialized) { HideUnusedBlips(); return; }
            var observerState = predictionEngine.GetVisualState();
            var observerWorld = observerState.Position;
            // The engine's rotation is in radians; the projection and the north pointer both take
            // degrees.
            var observerHeadingDeg = observerState.Rotation * Mathf.Rad2Deg;
            // Поворачиваем указатель севера: он показывает мировой север (вектор (0,1) в worldspace)
            // относительно текущей ориентации корабля. Контейнер northPointer вращается на observerHeading,
            // поэтому внутренняя линия+N остаются в направлении (0,1) на радаре, что и нужно.
            if (northPointer != null)
            {
                northPointer.localEulerAngles = new Vector3(0f, 0f, observerHeadingDeg);
            }
            double renderTimeMs = ComputeRenderTimeMs();
            var localEntityId = bootstrap.Resolver?.LocalEntityId;
            // Half the smaller side keeps the unit circle inside the area; a delta of 1000 m at
            // 5000 m range lands 0.2 of this radius from the center.
            var pixelRadius = Mathf.Min(radarArea.rect.width, radarArea.rect.height) * 0.5f;
            var rs = default(RemoteEntityState);
            foreach (var kv in kinds.Entries)
            {
                var entityId = kv.Key;
                var kind = kv.Value;
                // The local ship is the observer, so it is never drawn as its own blip.
                if (localEntityId.HasValue && entityId == localEntityId.Value) continue; // skip self
                if (kind == RemoteEntityKind.Unknown) continue;
                // Entities the smoother has no visual state for yet are skipped rather than drawn
                // at a default position.
                if (!smoother.PeekVisualState(entityId, out rs)) continue;
                DrawBlip(rs.Position, observerWorld, observerHeadingDeg, pixelRadius, ColorForKind(kind));
            }
            var renderStore = bootstrap.RenderStore;
            if (renderStore != null)
            {
                foreach (var a in renderStore.PeekAsteroidSnapshots()) DrawBlip(a.Position, observerWorld, observerHeadingDeg, pixelRadius, asteroidColor);
                foreach (var s in renderStore.PeekStationSnapshots()) DrawBlip(s.Position, observerWorld, observerHeadingDeg, pixelRadius, stationColor);
            }
            // RenderStatus also refreshes the active-echo layer, so echoes are redrawn on this
            // timer as well as on Changed events.
            HideUnusedBlips(); RenderStatus(observerReady: true);
        }
        /// <summary>
        /// Maps flags to a label by a fixed priority: the first failing check wins, and an empty
        /// string means nothing to report.
        /// </summary>
        public static string Status(bool observed, bool stale, bool fitted, bool enabled, bool limited, int tracks) => !observed ? "NO DATA" : stale ? "STALE TRACKS" : !fitted ? "NO SENSOR" : !enabled ? "RADAR OFF" : limited ? "SENSOR LIMITED" : tracks == 0 ? "NO CONTACTS" : "";
        private void RenderStatus(bool observerReady) => RenderActive();
        private void RenderActive()
        {
            if (statusText == null) return;
            var state = activeSource?.State;
            // The label comes from the state's own Status, not from the static Status method
            // above.
            statusText.text = state?.Status ?? "NO DATA";
            var rangeText = transform.Find("Range")?.GetComponent<TMPro.TMP_Text>();
            // A valid state shows its own range, otherwise the configured one; 2500 m prints "2.5
            // km" and the default 5000 prints "5 km".
            if (rangeText != null) rangeText.text = $"{(state?.IsValid==true ? state.DisplayRangeMeters : rangeMeters)/1000f:0.###} km";
            LayoutStatus();
            if (pulseTap != null) pulseTap.gameObject.SetActive(state?.CanPulse==true);
            ActiveTrackCount=0;
            // Track offsets are already relative to the observer, so they are projected from the
            // origin with heading zero. Color follows affiliation, and tracks from a state that is
            // not fresh are drawn at half alpha.
            if (state?.ShowsTracks==true && radarArea!=null && blipPrefab!=null){var palette=Resources.Load<HudPalette>(nameof(HudPalette));var radius=Mathf.Min(radarArea.rect.width,radarArea.rect.height)*.5f;foreach(var track in state.ActiveTracks){if(!RadarProjection.TryProject(track.OffsetMeters,Vector2.zero,0,state.DisplayRangeMeters,out var point))continue;if(ActiveTrackCount==activeTrackPool.Count){var created=Instantiate(blipPrefab,radarArea);created.name="ActiveEcho";created.raycastTarget=false;activeTrackPool.Add(created);}var blip=activeTrackPool[ActiveTrackCount++];((Component)blip).gameObject.SetActive(true);blip.rectTransform.anchoredPosition=point*radius;blip.color=track.Affiliation==RadarTrackAffiliation.Ally?palette.Green:track.Affiliation==RadarTrackAffiliation.Hostile?palette.Warn:palette.InteractionNeutralContact;if(!state.Fresh)blip.color=new(blip.color.r,blip.color.g,blip.color.b,.5f);}}
            // Hides leftover echoes, including all of them when the state does not show tracks.
            for(var i=ActiveTrackCount;i<activeTrackPool.Count;i++)activeTrackPool[i].gameObject.SetActive(false);
        }
        private void LateUpdate() => LayoutStatus();
        /// <summary>
        /// Fits the status label between the right edge of the title text and the left edge of the
        /// range text with a 4-unit gap on each side, and never lets its width fall below 1. The
        /// font auto-sizes up to 7 units, so a long status shrinks instead of wrapping.
        /// </summary>
        private void LayoutStatus(){var title=transform.Find("Title")?.GetComponent<TMPro.TMP_Text>();var range=transform.Find("Range")?.GetComponent<TMPro.TMP_Text>();if(statusText==null||title==null||range==null)return;title.ForceMeshUpdate();range.ForceMeshUpdate();var unit=2.1818182f;var left=transform.InverseTransformPoint(title.transform.TransformPoint(title.textBounds.max)).x+4*unit;var right=transform.InverseTransformPoint(range.transform.TransformPoint(range.textBounds.min)).x-4*unit;var r=statusText.rectTransform;r.pivot=r.anchorMin=r.anchorMax=new Vector2(0,1);r.anchoredPosition=new Vector2(left,-5*unit);r.sizeDelta=new Vector2(Mathf.Max(1,right-left),12*unit);statusText.enableWordWrapping=false;statusText.enableAutoSizing=true;statusText.fontSizeMax=7*unit;statusText.fontSizeMin=1;statusText.overflowMode=TMPro.TextOverflowModes.Overflow;}
        private void DrawBlip(Vector2 worldPos, Vector2 observerPos, float observerHeading, float pixelRadius, Color color)
        {
            // Objects past range are dropped before a pool entry is taken, so usedBlips counts
            // only drawn marks.
            if (!RadarProjection.TryProject(worldPos, observerPos, observerHeading, rangeMeters, out var pJ)) return;
            var img = AcquireBlip();
            img.color = color;
            img.rectTransform.anchoredPosition = pJ * pixelRadius;
        }
        /// <summary>
        /// Takes the next free pool entry, or instantiates one from the prefab when the pool is
        /// exhausted; the pool grows and never shrinks.
        /// </summary>
        private Image AcquireBlip()
        {
            Image img;
            if (usedBlips < blipPool.Count) img = blipPool[usedBlips];
            else { img = UnityEngine.Object.Instantiate(blipPrefab, radarArea); img.name = "NavigationMark"; img.raycastTarget = false; blipPool.Add(img); }
            usedBlips++;
            if (!img.gameObject.activeSelf) img.gameObject.SetActive(true);
            return img;
        }
        /// <summary>
        /// Skips SetActive when the object is already inactive, which avoids repeated activation
        /// changes on each refresh.
        /// </summary>
        private void HideUnusedBlips()
        {
            for (var i = usedBlips; i < blipPool.Count; i++)
            {
                if (blipPool[i].gameObject.activeSelf) blipPool[i].gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Unrecognized kinds fall back to the other-ship color.
        /// </summary>
        private Color ColorForKind(RemoteEntityKind kind)
        {
            switch (kind)
            {
                case RemoteEntityKind.Station: return stationColor;
                case RemoteEntityKind.InactiveShip: return inactiveShipColor;
                case RemoteEntityKind.OtherShip: return otherShipColor;
                case RemoteEntityKind.Asteroid: return asteroidColor;
                default: return otherShipColor;
            }
        }

        /// <summary>
        /// Wall-clock milliseconds minus the adaptive buffer, with 100 ms when no buffer exists; a
        /// 150 ms buffer gives a time 150 ms in the past.
        /// </summary>
        private double ComputeRenderTimeMs()
        {
            var nowMs = (double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var adaptive = bootstrap != null ? bootstrap.AdaptiveBuffer : null;
            var bufferMs = adaptive != null ? adaptive.CurrentBufferMs : 100f;
            return nowMs - bufferMs;
        }
    }
    /// <summary>
    /// One active-sensor contact, placed by its offset in meters from the observer.
    /// </summary>
    public readonly struct RadarActiveTrack
    {
        public readonly string Id; public readonly Vector2 OffsetMeters; public readonly RadarTrackAffiliation Affiliation;
        public RadarActiveTrack(string id,Vector2 offsetMeters,RadarTrackAffiliation affiliation){Id=id;OffsetMeters=offsetMeters;Affiliation=affiliation;}
    }
    /// <summary>
    /// An immutable snapshot; the constructor copies the tracks into a read-only array, and a null
    /// track list becomes an empty one.
    /// </summary>
    public sealed class RadarPresentationState
    {
        public readonly bool Observed, Valid, Fresh, Installed, Enabled, Limited, PulseCompleted;
        public readonly float DisplayRangeMeters;
        public readonly IReadOnlyList<RadarActiveTrack> ActiveTracks;
        public RadarPresentationState(bool observed,bool valid,bool fresh,bool installed,bool enabled,bool limited,bool pulseCompleted,float displayRangeMeters,IEnumerable<RadarActiveTrack> activeTracks=null){Observed=observed;Valid=valid;Fresh=fresh;Installed=installed;Enabled=enabled;Limited=limited;PulseCompleted=pulseCompleted;DisplayRangeMeters=displayRangeMeters;ActiveTracks=Array.AsReadOnly((activeTracks??Array.Empty<RadarActiveTrack>()).ToArray());}
        /// <summary>
        /// Validity needs observation, a finite positive range, and every track to have a non-empty
        /// id and finite offsets, so one bad track invalidates the whole state. Pulsing
        /// additionally needs fresh data and an installed, enabled, unlimited sensor.
        /// </summary>
        public bool IsValid=>Observed&&Valid&&float.IsFinite(DisplayRangeMeters)&&DisplayRangeMeters>0&&ActiveTracks.All(t=>!string.IsNullOrEmpty(t.Id)&&float.IsFinite(t.OffsetMeters.x)&&float.IsFinite(t.OffsetMeters.y));public bool CanPulse=>IsValid&&Fresh&&Installed&&Enabled&&!Limited;
        /// <summary>
        /// Showing tracks does not need freshness but does need a completed pulse; the displayed
        /// count includes only tracks whose distance is at or within range.
        /// </summary>
        public bool CanSetEnabled=>IsValid&&Fresh&&Installed;public bool ShowsTracks=>IsValid&&Installed&&Enabled&&!Limited&&PulseCompleted;public int DisplayedTrackCount=>ActiveTracks.Count(t=>t.OffsetMeters.magnitude<=DisplayRangeMeters);
        /// <summary>
        /// Here a missing sensor outranks stale data, and a state whose pulse has not completed
        /// reports "NO DATA" even when valid.
        /// </summary>
        public string Status=>!IsValid?"NO DATA":!Installed?"NO SENSOR":!Fresh?"STALE TRACKS":!Enabled?"RADAR OFF":Limited?"SENSOR LIMITED":!PulseCompleted?"NO DATA":DisplayedTrackCount==0?"NO CONTACTS":"";
    }
    public static class RadarProjection
    {
        /// <summary>
        /// Дельта ориентации наблюдателя — клиент вращает содержимое круга на
        /// −heading, чтобы на радаре всегда была «вверх = нос корабля»
        /// (пилотский контракт HUD-радара).
        /// </summary>
        public static bool TryProject(Vector2 worldPos, Vector2 observerPos, float observerHeadingDeg, float rangeMeters, out Vector2 radarPoint)
        {
            radarPoint = Vector2.zero;
            // A zero, negative, NaN or infinite range rejects every point and leaves radarPoint at
            // zero.
            if (rangeMeters <= 0f || float.IsNaN(rangeMeters) || float.IsInfinity(rangeMeters))
            {
                return false;
            }
            var delta = worldPos - observerPos;
            var distanceM = delta.magnitude;
            // A point exactly at range is kept, so results reach the unit circle's edge.
            if (distanceM > rangeMeters)
            {
                return false;
            }
            var headingRad = observerHeadingDeg * Mathf.Deg2Rad;
            var cosH = Mathf.Cos(headingRad);
            var sinH = Mathf.Sin(headingRad);
            // This swap-and-rotate keeps the delta's length. At heading 0, delta (1000, 0) becomes
            // (0, 1000); at heading 90, delta (1000, 0) becomes (-1000, 0).
            var rotatedX = (delta.y * cosH) - (delta.x * sinH);
            var rotatedY = (delta.x * cosH) + (delta.y * sinH);
            // Dividing by range gives a point whose length is at most 1, ready to be scaled by the
            // pixel radius.
            radarPoint = new Vector2(rotatedX / rangeMeters, rotatedY / rangeMeters);
            return true;
        }
    }
}
