/*
 * Draws an animated loading icon as a UI mesh: a hammer striking an anvil, a campfire, or nothing.
 * Callers pass the style and a time to Animate, which stores them and marks the vertices dirty.
 * The UI system then rebuilds the mesh through OnPopulateMesh, which draws every shape from that
 * stored state. All shapes are built from two helpers: Triangle adds three vertices and one
 * triangle, and Line turns a segment into a thick quad made of two triangles.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ServerLoadingScreen
{
  internal sealed class LoadingAnimationGraphic : MaskableGraphic
  {
    /// <summary>
    /// style chooses what OnPopulateMesh draws; clock is the time Animate stored, reduced modulo
    /// 60.
    /// </summary>
    LoadingAnimation style; float clock;
    /// <summary>
    /// SetVerticesDirty makes the graphic rebuild its mesh, so each call shows a frame for the new
    /// time.
    /// </summary>
    public void Animate(LoadingAnimation value, float time) { style = value; clock = time % 60; SetVerticesDirty(); }

    static void Triangle(VertexHelper mesh, Vector2 a, Vector2 b, Vector2 c, Color color) {
      // The current vertex count is the index of the first vertex added below, so the triangle
      // refers only to these three vertices.
      int v = mesh.currentVertCount;
      mesh.AddVert(a, color, Vector2.zero); mesh.AddVert(b, color, Vector2.zero); mesh.AddVert(c, color, Vector2.zero);
      mesh.AddTriangle(v, v + 1, v + 2);
    }
    static void Line(VertexHelper mesh, Vector2 a, Vector2 b, float width, Color color) {
      // o is the unit normal scaled to half the width. For a=(-21,-6), b=(21,-6) and width 5,
      // n=(1,0) and o=(0,2.5), which gives a bar spanning y -8.5 to -3.5.
      var n = (b - a).normalized; var o = new Vector2(-n.y, n.x) * width * .5f;
      Triangle(mesh, a - o, a + o, b + o, color); Triangle(mesh, a - o, b + o, b - o, color);
    }

    protected override void OnPopulateMesh(VertexHelper mesh) {
      // The mesh is cleared first, so the Off style ends with an empty mesh.
      mesh.Clear();
      if (style == LoadingAnimation.Off) return;
      if (style == LoadingAnimation.Hammer) {
        var iron = new Color(.55f, .62f, .67f); var flame = new Color(1f, .76f, .30f);
        // Each wide dark shape is added before the narrower coloured one drawn over it, so the
        // dark edge shows as an outline. The handle and head below use the same pairing.
        Line(mesh, new Vector2(-23, -7), new Vector2(23, -7), 9, new Color(.06f, .07f, .08f));
        Line(mesh, new Vector2(-21, -6), new Vector2(21, -6), 5, iron);
        Triangle(mesh, new Vector2(-18, -8), new Vector2(18, -8), new Vector2(0, -19), iron);
        Line(mesh, new Vector2(0, -13), new Vector2(0, -24), 10, iron);
        Line(mesh, new Vector2(-15, -25), new Vector2(15, -25), 5, iron);
        // swing is 0 at the start of each second and 1 at its middle. The angle therefore goes 15°
        // → 85° → 15°, and at 15° the tip is near (-10, 12.5), low over the anvil.
        float phase = clock % 1f, swing = .5f - .5f * Mathf.Cos(phase * Mathf.PI * 2);
        float angle = (15 + 70 * swing) * Mathf.Deg2Rad;
        var shoulder = new Vector2(18, 5); var tip = shoulder + new Vector2(-Mathf.Cos(angle), Mathf.Sin(angle)) * 29;
        Line(mesh, shoulder, tip, 7, new Color(.08f, .04f, .02f)); Line(mesh, shoulder, tip, 4, new Color(.68f, .38f, .15f));
        // (sin, cos) is perpendicular to the handle direction (-cos, sin), so the head is an
        // 18-unit bar crossing the handle at its tip.
        var n = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * 9;
        Line(mesh, tip - n, tip + n, 12, new Color(.07f, .06f, .04f)); Line(mesh, tip - n, tip + n, 8, flame);
        // Sparks appear only in the first 23% of each swing. At phase .1 they sit 14 units out
        // from (-10,0) with alpha about .57, fading to 0 at phase .23.
        if (phase < .23f) for (int i = 0; i < 5; i++) {
          float direction = (.15f + i * .22f) * Mathf.PI;
          var unit = new Vector2(Mathf.Cos(direction), Mathf.Sin(direction));
          var start = new Vector2(-10, 0) + unit * (5 + phase * 90);
          Line(mesh, start, start + unit * 4, 2, new Color(1, .8f, .32f, 1 - phase / .23f));
        }
        return;
      }
      // Campfire is the fallback for any style other than Off and Hammer.
      Line(mesh, new Vector2(-22, -22), new Vector2(22, -12), 9, new Color(.08f, .04f, .02f, .95f));
      Line(mesh, new Vector2(-22, -12), new Vector2(22, -22), 9, new Color(.08f, .04f, .02f, .95f));
      Line(mesh, new Vector2(-20, -21), new Vector2(20, -13), 4, new Color(.45f, .24f, .1f));
      Line(mesh, new Vector2(-20, -13), new Vector2(20, -21), 4, new Color(.62f, .34f, .13f));
      for (int i = 0; i < 3; i++) {
        // The three flames are centred at x = -10, 0 and 10. The middle flame is 12 units taller,
        // and each flame sways ±4 and changes height by ±3 at its own phase.
        float x = (i - 1) * 10, sway = Mathf.Sin(clock * 5 + i * 2) * 4, height = 13 + (i == 1 ? 12 : 0) + Mathf.Sin(clock * 7 + i) * 3;
        var left = new Vector2(x - 11, -14); var right = new Vector2(x + 10, -14);
        Triangle(mesh, left + new Vector2(-2, -2), right + new Vector2(2, -2), new Vector2(x + sway, height + 3), new Color(.15f, .04f, 0, .85f));
        Triangle(mesh, left, right, new Vector2(x + sway, height), new Color(1, .30f, .035f, .95f));
        Triangle(mesh, new Vector2(x - 6, -13), new Vector2(x + 6, -13), new Vector2(x + sway * .5f, height * .55f), new Color(1, .76f, .16f));
        Triangle(mesh, new Vector2(x - 3, -12), new Vector2(x + 3, -12), new Vector2(x, 1), new Color(1, .95f, .58f));
        // i/3 offsets the three embers in time. Each ember rises from y=4 to 32 as ember goes from
        // 0 to 1, fading out as it climbs.
        float ember = (clock * .55f + i / 3f) % 1f;
        var from = new Vector2(Mathf.Sin(clock * 2 + i * 2) * 10, 4 + ember * 28);
        Line(mesh, from, from + new Vector2(1, 3), 2, new Color(1, .65f, .16f, 1 - ember));
      }
    }
  }
}
