/*
 * Invokes Click for left or right clicks, unless the object has a Button that is not interactable.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FactoryPrototype
{
    public sealed class PointerAction : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Receives the raw event, so handlers can tell a left click from a right one.
        /// </summary>
        public System.Action<PointerEventData> Click;

        public void OnPointerClick(PointerEventData data)
        {
            if (data.button is PointerEventData.InputButton.Left or PointerEventData.InputButton.Right)
            {
                var button = GetComponent<Button>();
                if (button == null || button.IsInteractable()) Click?.Invoke(data);
            }
        }
    }

}
