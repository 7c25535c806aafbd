// Stand-in for the Unity engine: the UI Toolkit events the game registers for. They are sent with
// VisualElement.SendEvent (by the controls, and by the player for the mouse and keyboard).
using System;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public abstract class EventBase : IDisposable
    {
        internal bool stopped;

        public IEventHandler target { get; internal set; }

        /// <summary>Whether the event also goes through the target's ancestors.</summary>
        internal virtual bool bubbles => true;

        public void StopPropagation() => stopped = true;
        /// <summary>
        /// Does nothing in this stub; in Unity, disposing an event obtained with GetPooled returns
        /// it to the event pool.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class PointerEventBase<T> : EventBase where T : PointerEventBase<T>
    {
        public int button { get; internal set; }
        public int pointerId { get; internal set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
    }

    public abstract class KeyboardEventBase<T> : EventBase where T : KeyboardEventBase<T>
    {
        public KeyCode keyCode { get; set; }
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        internal override bool bubbles => false;
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool bubbles => false;
    }

    public sealed class PointerCaptureOutEvent : EventBase
    {
        internal override bool bubbles => false;
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }

    public sealed class AttachToPanelEvent : EventBase
    {
        public IPanel destinationPanel { get; internal set; }

        internal override bool bubbles => false;
    }

    public class ChangeEvent<T> : EventBase
    {
        public T newValue { get; internal set; }
    }
}
