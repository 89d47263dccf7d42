// Stand-in for Unity: the screen-reader hierarchy, plain values only (nothing reads them aloud).
#pragma warning disable CS0067 // the events are raised by a screen reader, which the stand-in has not
using System;

namespace UnityEngine.Accessibility
{
    [Flags] public enum AccessibilityRole { None = 0, Button = 1 }
    [Flags] public enum AccessibilityState { None = 0, Disabled = 1 }

    public static class AssistiveSupport
    {
        public static AccessibilityHierarchy activeHierarchy { get; set; }
    }

    public class AccessibilityHierarchy
    {
        /// <summary>
        /// The parent argument is ignored and no node is kept, unlike Unity, where AddNode files
        /// the node under parent.
        /// </summary>
        public AccessibilityNode AddNode(string label = null, AccessibilityNode parent = null) => new AccessibilityNode { label = label };
        public void RemoveNode(AccessibilityNode node, bool removeChildren = true) { }
    }

    public class AccessibilityNode
    {
        internal AccessibilityNode() { }
        public string label { get; set; }
        public string hint { get; set; }
        public AccessibilityRole role { get; set; }
        public AccessibilityState state { get; set; }
        public bool isActive { get; set; } = true;
        public Func<Rect> frameGetter { get; set; }
        public event Action<AccessibilityNode, bool> focusChanged;
        public event Func<bool> invoked;
    }
}
