// Stand-in for UnityEngine.EventSystems: the drag and drop handler interfaces and the pointer data they get. The
// player's typed actions build the pointer data (see Player.Actions.cs); no event system runs.
namespace UnityEngine.EventSystems
{
    public partial class PointerEventData
    {
        public Vector2 position { get; set; }
        public GameObject pointerDrag { get; set; }
    }

    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler { void OnDrop(PointerEventData eventData); }
}
