// Stand-in for Unity's TextMeshPro package (TMPro), which these machines can't run: a text graphic
// that keeps its text, font and layout settings; nothing is rendered.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
  public enum TextAlignmentOptions { Center }

  public sealed class TMP_FontAsset : Object { }

  public abstract class TMP_Text : MaskableGraphic
  {
    public TMP_FontAsset font { get; set; }
    public string text { get; set; } = "";
    public bool richText { get; set; } = true;
    public TextAlignmentOptions alignment { get; set; }
    public bool enableAutoSizing { get; set; }
    public float fontSizeMin { get; set; }
    public float fontSizeMax { get; set; }
  }

  public sealed class TextMeshProUGUI : TMP_Text { }
}
