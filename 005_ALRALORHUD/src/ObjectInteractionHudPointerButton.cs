/*
 * Three uGUI pieces for an object-interaction HUD: a button that logs every non-drag click, then
 * passes accepted taps to normal Button handling when it is interactable and to DisabledPressed
 * when it is not; a graphic that strokes corner brackets or petal arcs as mitred, round-capped
 * triangle strips; and a rounded-rectangle border drawn as solid or dashed one-sided quads, or as
 * a ring centred on the path and feathered to screen pixels. Both graphics rebuild their whole
 * mesh from their current fields in OnPopulateMesh, so a change shows only after vertices are
 * marked dirty.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
namespace ALRALOR.HUD {
/// <summary>Action button that still reports accepted taps while it is not interactable.</summary>
internal sealed class ObjectInteractionHudPointerButton : Button {
  /// <summary>Raised only after HudPointerPolicy accepts a tap, even while the action is disabled.</summary>
  public event Action DisabledPressed;
  /// <summary>
  /// Left empty, so a keyboard or gamepad Submit never triggers onClick; only pointer clicks reach
  /// the button's actions.
  /// </summary>
  public override void OnSubmit(BaseEventData eventData) { }
  public override void OnPointerClick(PointerEventData eventData) {
    if (eventData.dragging) return;
    // An empty reason means the policy accepted the tap; an accepted tap on an inactive component
    // is still turned away and logged as "inactive".
    string reason = HudPointerPolicy.RejectReason(eventData, false);
    if (reason.Length == 0 && !IsActive()) reason = "inactive";
    bool accepted = reason.Length == 0;
    // The journal marks a tap as successful only when it is both accepted and interactable; the
    // detail is empty then, "disabled-action" for an accepted tap on a disabled button, and
    // otherwise the rejection reason.
    Debug.Log(TouchTapJournal.Line(accepted && IsInteractable(), name, eventData, accepted ? (IsInteractable() ? string.Empty : "disabled-action") : reason));
    if (!accepted) return;
    // A disabled button raises DisabledPressed and stops here, so onClick never fires for it.
    if (!IsInteractable()) { DisabledPressed?.Invoke(); return; }
    base.OnPointerClick(eventData);
  }
}
/// <summary>Corner brackets for an identified contact, petal arcs otherwise.</summary>
internal sealed class ObjectInteractionHudContactBracket : MaskableGraphic {
  private bool identified; private Color outline;
  private Vector2 halfExtent = new Vector2(288f, 288f);
  private float arm = 64f, petal = 70.8f;
  public void SetContact(bool known, Color underlay, Color foreground) {
    // An identified contact defaults to a square half-extent of 288; otherwise the box is 287.8
    // wide by 202.9 tall; both use arms of 64 and a petal radius of 70.8.
    SetContact(known, underlay, foreground, known ? new Vector2(288f, 288f) : new Vector2(287.8f, 202.9f), 64f, 70.8f);
  }
  public void SetContact(bool known, Color underlay, Color foreground, Vector2 extent, float cornerArm, float petalRadius) {
    // Only changes to geometry or to the outline force a mesh rebuild; the foreground is assigned
    // through the inherited color property.
    bool rebuild = identified != known || outline != underlay || halfExtent != extent || !Mathf.Approximately(arm, cornerArm)
      || !Mathf.Approximately(petal, petalRadius);
    identified = known; outline = underlay; halfExtent = extent; arm = cornerArm; petal = petalRadius;
    color = foreground;
    if (rebuild) SetVerticesDirty();
  }
  internal Vector2 Internal_HalfExtent { get { return halfExtent; } }
  internal float Internal_CornerArm { get { return arm; } }
  internal float Internal_PetalRadius { get { return petal; } }
  protected override void OnPopulateMesh(VertexHelper mesh) {
    mesh.Clear();
    var segments = new System.Collections.Generic.List<Vector2[]>(); float w = halfExtent.x, h = halfExtent.y;
    if (identified) {
      // Each bracket is an L: one arm along one edge, the corner, then one arm along the other
      // edge. With 288 and 64, this one runs (-288,-224), (-288,-288), (-224,-288).
      segments.Add(new[] { new Vector2(-w, -h + arm), new Vector2(-w, -h), new Vector2(-w + arm, -h) });
      segments.Add(new[] { new Vector2(w - arm, -h), new Vector2(w, -h), new Vector2(w, -h + arm) });
      segments.Add(new[] { new Vector2(w, h - arm), new Vector2(w, h), new Vector2(w - arm, h) });
      segments.Add(new[] { new Vector2(-w + arm, h), new Vector2(-w, h), new Vector2(-w, h - arm) });
    } else {
      // Each semicircle's centre is inset by the petal radius, so its middle point touches the
      // half-extent edge; this arc sweeps from 180° to 360° and bottoms out at y = -h.
      segments.Add(Arc(new Vector2(0f, -(h - petal)), 180f, petal));
      segments.Add(Arc(new Vector2(w - petal, 0f), -90f, petal));
      segments.Add(Arc(new Vector2(0f, h - petal), 0f, petal));
      segments.Add(Arc(new Vector2(-(w - petal), 0f), 90f, petal));
    }
    // Paths are written with y pointing down; this flips y and moves them onto the rect centre.
    foreach (var path in segments) for (int i = 0; i < path.Length; ++i) path[i] = rectTransform.rect.center + new Vector2(path[i].x, -path[i].y);
    // Every 6-wide underlay is added before any 3.2-wide foreground stroke, so the outline shows
    // as a rim around the thinner line.
    foreach (var path in segments) Stroke(mesh, path, 6f, outline);
    foreach (var path in segments) Stroke(mesh, path, 3.2f, color);
  }
  private static Vector2[] Arc(Vector2 center, float startDegrees, float radius) {
    // 17 points at 11.25° steps span exactly 180°, counting both ends.
    var path = new Vector2[17];
    for (int i = 0; i < path.Length; ++i) {
      float angle = (startDegrees + i * 180f / 16f) * Mathf.Deg2Rad;
      path[i] = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
    }
    return path;
  }
  private static void Stroke(VertexHelper mesh, Vector2[] path, float width, Color tint) {
    var theirs = new Vector2[path.Length]; var mine = new Vector2[path.Length];
    for (int i = 0; i < path.Length; ++i) {
      // Each end point reuses the direction to its one neighbour, so its offset is a plain
      // perpendicular.
      Vector2 before = (path[i] - path[Mathf.Max(0, i - 1)]).normalized;
      Vector2 after = (path[Mathf.Min(path.Length - 1, i + 1)] - path[i]).normalized;
      if (i == 0) before = after;
      if (i == path.Length - 1) after = before;
      Vector2 normalBefore = new Vector2(-before.y, before.x), normalAfter = new Vector2(-after.y, after.x);
      Vector2 miter = (normalBefore + normalAfter).normalized;
      // Dividing by the dot product keeps the perpendicular half-width on both adjoining segments.
      // A straight run is offset by width/2, while an L corner at width 6 is offset about 4.24
      // along the 45° bisector.
      var offset = miter * (width * 0.5f / Vector2.Dot(miter, normalBefore));
      theirs[i] = path[i] + offset; mine[i] = path[i] - offset;
    }
    for (int i = 0; i + 1 < path.Length; ++i) {
      // Each segment is its own quad of four new vertices, split into two triangles.
      int q = mesh.currentVertCount;
      mesh.AddVert(theirs[i], tint, Vector2.zero); mesh.AddVert(theirs[i + 1], tint, Vector2.zero);
      mesh.AddVert(mine[i + 1], tint, Vector2.zero); mesh.AddVert(mine[i], tint, Vector2.zero);
      mesh.AddTriangle(q, q + 1, q + 2); mesh.AddTriangle(q, q + 2, q + 3);
    }
    // Round caps hide the square ends of the first and last segments.
    Cap(mesh, path[0], width * 0.5f, tint); Cap(mesh, path[path.Length - 1], width * 0.5f, tint);
  }
  private static void Cap(VertexHelper mesh, Vector2 center, float radius, Color tint) {
    int first = mesh.currentVertCount;
    mesh.AddVert(center, tint, Vector2.zero);
    const int sides = 16;
    // i runs up to sides inclusive, so the last rim vertex repeats the first and the fan closes;
    // each triangle joins the centre to the previous and the current rim vertex.
    for (int i = 0; i <= sides; ++i) {
      float angle = i * Mathf.PI * 2f / sides;
      mesh.AddVert(center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius, tint, Vector2.zero);
      if (i > 0) mesh.AddTriangle(first, first + i, first + i + 1);
    }
  }
}
/// <summary>Rounded-rectangle outline, solid or dashed, with an optional pixel-coverage ring.</summary>
internal sealed class ObjectInteractionHudBorder : MaskableGraphic {
  public float Radius; public float Width = 1f; public bool Dashed;
  public bool CenteredPixelCoverage;
  protected override void OnPopulateMesh(VertexHelper mesh) {
    mesh.Clear();
    if (CenteredPixelCoverage) {
      CoveredRing(mesh);
      return;
    }
    Rect rect = rectTransform.rect;
    // The radius is clamped to half the shorter side. At zero, all nine points of a corner
    // coincide, and the span check below drops those segments.
    float radius = Mathf.Min(Radius, Mathf.Min(rect.width, rect.height) * 0.5f);
    var points = new System.Collections.Generic.List<Vector2>();
    Vector2[] centers = { new Vector2(rect.xMax - radius, rect.yMax - radius), new Vector2(rect.xMin + radius, rect.yMax - radius),
      new Vector2(rect.xMin + radius, rect.yMin + radius), new Vector2(rect.xMax - radius, rect.yMin + radius) };
    // Four corners of nine points each, counter-clockwise from the top-right at 0°, give 36
    // points; the wrap from the last point back to the first closes the outline.
    for (int corner = 0; corner < 4; ++corner) for (int i = 0; i <= 8; ++i) {
      float angle = (corner * 90f + i * 90f / 8f) * Mathf.Deg2Rad;
      points.Add(centers[corner] + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
    }
    for (int i = 0; i < points.Count; ++i) {
      Vector2 a = points[i], b = points[(i + 1) % points.Count];
      float span = Vector2.Distance(a, b);
      if (span <= 0.001f) continue;
      if (!Dashed) { Segment(mesh, a, b); continue; }
      // Dashes are 3×Width long on a 6×Width period; they restart at every point pair, and the
      // last one is clipped to the span.
      for (float start = 0f; start < span; start += Width * 6f)
        Segment(mesh, Vector2.Lerp(a, b, start / span), Vector2.Lerp(a, b, Mathf.Min(span, start + Width * 3f) / span));
    }
  }
  private void CoveredRing(VertexHelper mesh) {
    var pixelCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
    // Projecting the local origin and local unit x to the screen gives pixels per local unit;
    // overlay canvases project with no camera.
    Vector2 centre = RectTransformUtility.WorldToScreenPoint(pixelCamera, transform.TransformPoint(Vector3.zero));
    float scale = (RectTransformUtility.WorldToScreenPoint(pixelCamera, transform.TransformPoint(Vector3.right)) - centre).magnitude;
    if (scale <= 0f) return;
    Rect rect = rectTransform.rect;
    float radius = Mathf.Min(Radius, Mathf.Min(rect.width, rect.height) * 0.5f);
    float aa = 0.5f / scale;
    // aa is half a screen pixel in local units, added as a feather on both sides. For example,
    // Width 1 at 0.5 px per unit gives aa 1, outer 1.5, inner 0.5 and alpha 0.5.
    float outerOffset = Width * 0.5f + aa; float innerOffset = Mathf.Abs(Width * 0.5f - aa);
    float alpha = Mathf.Min(1f, Width * scale);
    Vector2[] centers = {
      new Vector2(rect.xMax - radius, rect.yMax - radius), new Vector2(rect.xMin + radius, rect.yMax - radius),
      new Vector2(rect.xMin + radius, rect.yMin + radius), new Vector2(rect.xMax - radius, rect.yMin + radius) };
    for (int corner = 0; corner < 4; ++corner) for (int i = 0; i <= 8; ++i) {
      float angle = (corner * 90f + i * 90f / 8f) * Mathf.Deg2Rad;
      var outward = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
      for (int offset = 0; offset < 4; ++offset) {
        float distance = offset == 2 ? innerOffset : offset == 1 ? -innerOffset : offset == 0 ? -outerOffset : outerOffset;
        // Offsets 0 and 3 are the transparent feather edges; the inner pair carries an alpha
        // scaled down for lines under one pixel wide.
        Color vertexColour = color; vertexColour.a = color.a * (offset == 0 || offset == 3 ? 0f : alpha);
        mesh.AddVert(centers[corner] + outward * (radius + distance), vertexColour, Vector2.zero);
      }
    }
    for (int arc = 0; arc < 36; ++arc) for (int ring = 0; ring < 3; ++ring) {
      // Indices are absolute and rely on the earlier Clear. Arc 35 wraps to arc 0 to close the
      // ring, and each of the three bands between the four offsets gets a quad.
      int a = arc * 4 + ring, b = ((arc + 1) % 36) * 4 + ring;
      mesh.AddTriangle(a, b, b + 1); mesh.AddTriangle(a, b + 1, a + 1);
    }
  }
  private void Segment(VertexHelper mesh, Vector2 a, Vector2 b) {
    // The quad lies entirely to the left of a→b; because the outline runs counter-clockwise, that
    // is the inside of the rect, unlike the centred CoveredRing.
    Vector2 direction = (b - a).normalized, normal = new Vector2(-direction.y, direction.x) * Width;
    int q = mesh.currentVertCount;
    mesh.AddVert(a, color, Vector2.zero); mesh.AddVert(b, color, Vector2.zero);
    mesh.AddVert(b + normal, color, Vector2.zero); mesh.AddVert(a + normal, color, Vector2.zero);
    mesh.AddTriangle(q, q + 1, q + 2); mesh.AddTriangle(q, q + 2, q + 3);
  }
}
}
