// Stand-in for Unity's UI package (UnityEngine.UI), which these machines can't run: graphics with a
// colour, images, and the mesh that a graphic builds. SetVerticesDirty builds the mesh at once
// (Unity waits for the canvas); the graphic keeps it in mesh.
using System.Collections.Generic;

namespace UnityEngine.UI
{
  public abstract class Graphic : MonoBehaviour
  {
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    // The vertices and triangles from the last SetVerticesDirty.
    public VertexHelper mesh { get; private set; }
    public void SetVerticesDirty()
    {
      var helper = new VertexHelper();
      OnPopulateMesh(helper);
      mesh = helper;
    }
    protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
  }

  public abstract class MaskableGraphic : Graphic { }

  public sealed class Image : MaskableGraphic { }

  public sealed class RawImage : MaskableGraphic
  {
    public Texture texture { get; set; }
    public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
  }

  public sealed class VertexHelper
  {
    readonly List<Vector2> positions = new List<Vector2>();
    readonly List<int> indices = new List<int>();
    public int currentVertCount => positions.Count;
    public int currentIndexCount => indices.Count;
    public void Clear() { positions.Clear(); indices.Clear(); }
    public void AddVert(Vector2 position, Color color, Vector2 uv0) { positions.Add(position); }
    public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
  }
}
