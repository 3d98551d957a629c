// Stand-in for Unity's UI objects (Canvas, RectTransform, UnityEngine.UI and UnityEngine.EventSystems):
// plain data; the host does the pointer raycast against active raycast-target Images.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        /// <summary>Layout is never deferred here, so there is nothing to bring up to date.</summary>
        public static void ForceUpdateCanvases() { }
    }

    /// <summary>
    /// anchoredPosition and sizeDelta are only stored: they never move transform.position or give a
    /// rect, whereas Unity's RectTransform derives both from them.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : Behaviour { }

    public class Image : Behaviour
    {
        public Color color { get; set; } = new Color(1, 1, 1);
        public bool raycastTarget { get; set; } = true;
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 position { get; set; }
        public bool used { get; private set; }
        public void Use() { used = true; }
    }
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
}
