// Stand-in for Unity's XR input (UnityEngine.XR): the controllers as devices at the hand nodes,
// with the velocity that the stand-in game gives them.
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode { LeftHand = 4, RightHand = 5 }

    public struct InputFeatureUsage<T>
    {
        public string name { get; }

        public InputFeatureUsage(string name) { this.name = name; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<Vector3> deviceVelocity = new InputFeatureUsage<Vector3>("DeviceVelocity");
    }

    public struct InputDevice
    {
        internal Vector3? velocity;

        // Valid only while its controller is tracked.
        public bool isValid => velocity.HasValue;

        public bool TryGetFeatureValue(InputFeatureUsage<Vector3> usage, out Vector3 value)
        {
            value = velocity ?? Vector3.zero;
            return isValid && usage.name == CommonUsages.deviceVelocity.name;
        }
    }

    public static class InputDevices
    {
        private static readonly Dictionary<XRNode, Vector3?> tracked = new Dictionary<XRNode, Vector3?>();

        public static InputDevice GetDeviceAtXRNode(XRNode node) =>
            new InputDevice { velocity = tracked.TryGetValue(node, out Vector3? v) ? v : null };

        // The stand-in game's feed: the controller's velocity, or null while it is not tracked.
        public static void SetVelocity(XRNode node, Vector3? velocity) => tracked[node] = velocity;
    }
}
