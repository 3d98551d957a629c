using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace WeldeNo
{
    /// <summary>
    /// Calls Tick once a frame, so the menu's pointer target follows the panel and any capture.
    /// </summary>
    public sealed class SiegeInputShieldDriver : MonoBehaviour
    {
        public Action Tick;
        void Update() { if (Tick != null) Tick(); }
    }
    /// <summary>
    /// Sits on the menu's clear, raycast-target Image. Every pointer event that lands on it is used,
    /// so it goes no further to the game.
    /// </summary>
    public sealed class SiegeInputShieldTarget : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IDragHandler, IScrollHandler
    {
        public void OnPointerDown(PointerEventData eventData) { eventData.Use(); }
        public void OnPointerUp(PointerEventData eventData) { eventData.Use(); }
        public void OnPointerClick(PointerEventData eventData) { eventData.Use(); }
        public void OnDrag(PointerEventData eventData) { eventData.Use(); }
        public void OnScroll(PointerEventData eventData) { eventData.Use(); }
    }
}
