/*
 * Slider that calls HudScale.Save after the base handling of release, move and deselect.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FactoryPrototype
{
    /// <summary>Saves the scale when the slider is released, moved or deselected.</summary>
    public sealed class UiScaleSlider : Slider
    {
        /// <summary>
        /// Must be assigned, as every handler calls Save on it.
        /// </summary>
        public HudScale Scale;

        public override void OnPointerUp(PointerEventData data)
        {
            base.OnPointerUp(data);
            Scale.Save();
        }

        public override void OnMove(AxisEventData data)
        {
            base.OnMove(data);
            Scale.Save();
        }

        public override void OnDeselect(BaseEventData data)
        {
            base.OnDeselect(data);
            Scale.Save();
        }
    }
}
