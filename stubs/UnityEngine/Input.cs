// Stand-in for the Unity Input System's InputAction: ReadValue returns what a test or the host
// sets in value. Plain bodies that let the mod run here.
namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public object value;
        public TValue ReadValue<TValue>() where TValue : struct => value is TValue read ? read : default;

        public struct CallbackContext { }
    }
}
