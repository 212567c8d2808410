using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace ServerLoadingScreen;
// The UI for the cover: the background, the logo, the welcome text, and the
// spinner. Two layers under one root: the cover and the content on top of it,
// because the logo and the welcome text are allowed to fade on their own.
internal sealed class LoadingView {
  GameObject root;
  Texture2D background;
  Texture2D logo;
  RawImage image;
  RectTransform logoRect;
  Hud owner;
  // The content over the cover: the background, the welcome and the logo,
  // faded as one.
  CanvasGroup fade; RectTransform content; RectTransform spinner;
  LoadingAnimationGraphic animation;
  public void Status(Hud hud, LoadingAnimation style) {
    Cover(hud);
    if (style == LoadingAnimation.Off) {
      // Hidden, not destroyed, so a later style can reuse it.
      if(spinner != null) spinner.gameObject.SetActive(false);
      return;
    }
    if(spinner == null) {
      var slot = new GameObject("LoadingAnimation",
          typeof(RectTransform), typeof(LoadingAnimationGraphic));
      spinner = (RectTransform)slot.transform;
      spinner.SetParent(root.transform, false);
      spinner.anchorMin = spinner.anchorMax = new Vector2(0.94f, 0.075f);
      spinner.anchoredPosition = Vector2.zero;
      spinner.sizeDelta = new Vector2(100f, 70f);
      animation = slot.GetComponent<LoadingAnimationGraphic>();
      animation.raycastTarget = false;
    }
    spinner.gameObject.SetActive(true);
    animation.Animate(style, Time.realtimeSinceStartup);
    // Kept above the content added later by Show.
    spinner.SetAsLastSibling();
  }
  // The first part of showing it: a black full-screen cover inside the hud's
  // loading screen, owned by this hud, with the content hidden.
  public void Cover(Hud hud) {
    // Rebuilt for a different hud, or when the old root was destroyed with its scene. Clear drops
    // everything tied to the previous one.
    if(owner != hud || root == null) {
      Clear();
      root = new GameObject("ServerLoadingScreen",
          typeof(RectTransform), typeof(Image));
      var rect = (RectTransform)root.transform;
      rect.SetParent(hud.m_loadingScreen.transform, false);
      rect.anchorMin = Vector2.zero;
      rect.anchorMax = Vector2.one;
      rect.offsetMin = rect.offsetMax = Vector2.zero;
      var backdrop = root.GetComponent<Image>();
      backdrop.color = Color.black;
      backdrop.raycastTarget = false;
      owner = hud;
    }
    // Raised above the loading screen's own children each time.
    root.transform.SetAsLastSibling();
    // Covering again hides the content until Show sets the opacity.
    if(fade != null) fade.alpha = 0f;
  }
  // The welcome and the logo, once the images are here, over the backdrop.
  public bool Show(Hud hud, Manifest m, byte[][] bytes, float opacity) {
    Cover(hud);
    if(background == null) {
      // Throws on a size mismatch before any content is built, so background stays null and the
      // next call tries again.
      background = Decode(bytes[0], m.Background);
      var window = new GameObject("ServerContent",
          typeof(RectTransform));
      content = (RectTransform)window.transform;
      content.SetParent(root.transform, false);
      content.anchorMin = Vector2.zero;
      content.anchorMax = Vector2.one;
      content.offsetMin = content.offsetMax = Vector2.zero;
      image = window.AddComponent<RawImage>();
      image.texture = background;
      image.raycastTarget = false;
      fade = window.AddComponent<CanvasGroup>();
      fade.alpha = opacity;
      fade.blocksRaycasts = false;
      fade.interactable = false;
      if(m.Welcome.Length > 0) {
        var slot = new GameObject("Welcome",
            typeof(RectTransform), typeof(TextMeshProUGUI));
        var text = (RectTransform)slot.transform;
        text.SetParent(content, false);
        // Anchored to the same share of the screen at every resolution.
        text.anchorMin = new Vector2(0.1f, 0.16f);
        text.anchorMax = new Vector2(0.9f, 0.26f);
        text.offsetMin = text.offsetMax = Vector2.zero;
        var label = slot.GetComponent<TextMeshProUGUI>();
        // The game's own tip font.
        label.font = hud.m_loadingTip.font;
        label.text = m.Welcome;
        label.richText = false;
        label.raycastTarget = false;
        label.alignment = TextAlignmentOptions.Center;
        // Sized to fit the configured text.
        label.enableAutoSizing = true;
        label.fontSizeMin = 12f;
        label.fontSizeMax = 32f;
        label.color = Color.white;
      }
      owner = hud;
    }
    // The logo is optional. It is built at most once, and only when its bytes have arrived.
    if(logo == null && m.Logo.Length > 0 && bytes[1] != null) {
      logo = Decode(bytes[1], m.Logo);
      var slot = new GameObject("ServerLogo",
          typeof(RectTransform), typeof(RawImage));
      logoRect = (RectTransform)slot.transform;
      logoRect.SetParent(content, false);
      var emblem = slot.GetComponent<RawImage>();
      emblem.texture = logo;
      emblem.raycastTarget = false;
    }
    fade.alpha = opacity;
    // The content was parented after the spinner, so the spinner is raised again to stay on top.
    if(spinner) spinner.SetAsLastSibling();
    var view = ((RectTransform)root.transform).rect;
    // The rect is zero before the first layout pass. False lets the caller try again on a later
    // frame.
    if(view.width <= 0f || view.height <= 0f) return false;
    // The image fills the screen (aspect fill): draw the centre of it.
    var screen = view.width / view.height;
    var picture = (float)background.width / background.height;
    // Aspect fill example: a 16:9 view (1.78) over a 4:3 picture (1.33) gives uw = 1 and uh =
    // 0.75, so the middle three quarters of the height are drawn, starting at 0.125.
    float uw = Mathf.Min(1f, screen / picture), uh = Mathf.Min(1f, picture / screen);
    image.uvRect = new Rect((1f - uw) / 2f, (1f - uh) / 2f, uw, uh);
    if(logoRect && logo) {
      // Never taller than most of the screen, whatever the size in the config,
      // so the clamp below always has the room it needs.
      float w = view.width * m.LogoWidth, h = w * logo.height / logo.width;
      // With LogoWidth 0.5 on a 1600x900 view, a square logo would be 800 high. fit = 720 / 800 =
      // 0.9, which scales it to 720x720.
      float fit = Mathf.Min(1f, view.height * 0.8f / h);
      w *= fit; h *= fit;
      // Where the centre of it is allowed to go: the whole logo on the screen.
      float x = Mathf.Clamp(m.LogoX, w / view.width / 2f, 1f - w / view.width / 2f);
      float y = Mathf.Clamp(m.LogoY, h / view.height / 2f, 1f - h / view.height / 2f);
      logoRect.anchorMin = logoRect.anchorMax = new Vector2(x, y);
      logoRect.anchoredPosition = Vector2.zero;
      logoRect.sizeDelta = new Vector2(w, h);
    }
    // False while the loading screen itself is inactive, even though everything is built.
    return root.activeInHierarchy;
  }
  // Exactly the sizes promised in the manifest: a picture of any other size
  // is rejected, not scaled to fit.
  static Texture2D Decode(byte[] bytes, Asset a) {
    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
    try {
      // LoadImage resizes the 2x2 placeholder to the decoded size, so the check below sees the
      // real dimensions.
      Limits.Require(ImageConversion.LoadImage(texture, bytes, true));
      Limits.Require(texture.width == a.Width && texture.height == a.Height);
      texture.wrapMode = TextureWrapMode.Clamp;
      return texture;
    } catch {
      // A rejected picture must not leak its texture. The exception still reaches the caller.
      Object.Destroy(texture);
      throw;
    }
  }
  // The cover, the pictures and every reference to them. Deactivated before
  // being destroyed, because Destroy is deferred to the end of the frame.
  public void Clear() {
    // Each reference is checked, so calling this when nothing was built does nothing.
    if(root) { root.SetActive(false); Object.Destroy(root); }
    if(background) Object.Destroy(background);
    if(logo) Object.Destroy(logo);
    (root, background, logo, image, logoRect, owner, fade, content, spinner,
        animation) =
        (null, null, null, null, null, null, null, null, null, null);
  }
}
