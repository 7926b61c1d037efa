// Stand-in for UnityEngine.EventSystems: the event system and the pointer click that the host's
// `click` sends to the handlers on an object, as the event system does for a click on it.
namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public abstract class UIBehaviour : MonoBehaviour { }

    /// <summary>The scene's event system; the last one enabled is current.</summary>
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        private void OnEnable() => current = this;

        private void OnDisable()
        {
            if (current == this) current = null;
        }
    }

    public class BaseInputModule : UIBehaviour { }

    public class StandaloneInputModule : BaseInputModule { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }
}
