// Replacement of O5Kit's helper behaviours and Unity utilities: the pointer state a control reacts
// to, and EventTrigger wiring.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace O5Kit.Behaviour
{
    /// <summary>Tracks whether the pointer is over or pressing a control, and reports each change.</summary>
    public sealed class O5PointerState : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public bool Hovered { get; private set; }
        public bool Pressed { get; private set; }
        public Action Changed { get; set; }
        public Action Released { get; set; }

        public void OnPointerEnter(PointerEventData eventData) => Set(true, Pressed);
        public void OnPointerExit(PointerEventData eventData) => Set(false, Pressed);
        public void OnPointerDown(PointerEventData eventData) => Set(Hovered, true);

        public void OnPointerUp(PointerEventData eventData)
        {
            Set(Hovered, false);
            Released?.Invoke();
        }

        private void Set(bool hovered, bool pressed)
        {
            if (hovered == Hovered && pressed == Pressed) return;
            (Hovered, Pressed) = (hovered, pressed);
            Changed?.Invoke();
        }
    }
}

namespace O5Kit
{
    public static class UnityUtils
    {
        /// <summary>Adds one EventTrigger entry per (event, callback) pair.</summary>
        public static void AddEvents(EventTrigger trigger, params (EventTriggerType type, UnityAction<BaseEventData> callback)[] events)
        {
            foreach (var (type, callback) in events)
            {
                var entry = new EventTrigger.Entry { eventID = type };
                entry.callback.AddListener(callback);
                trigger.triggers.Add(entry);
            }
        }
    }
}
