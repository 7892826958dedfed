/*
 * Snaps the slider to 0, 50 or 100 when a thumb drag ends, choosing the stop by drag direction.
 * For example, a rightward drag ending at 30 goes to 50 and one ending at 70 goes to 100. A
 * leftward drag ending at 60 goes to 50 and one ending at 40 goes to 0. A drag with no horizontal
 * change leaves the value as it is.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Elnolin.Plugins.DLNA.Helper
{
    public class CustomSlider : Slider
    {
        public CustomSlider()
        {
        }
        protected override void OnThumbDragCompleted(DragCompletedEventArgs e)
        {
            if (e == null)
                return;

            // moving to the right
            if (e.HorizontalChange > 0)
            {
                if (Value < 50)
                {
                    Value = 50;
                }
                else if (Value >= 50)
                {
                    Value = 100;
                }
            }

            // moving to the left
            if (e.HorizontalChange < 0)
            {
                if (Value <= 50)
                {
                    Value = 0;
                }
                else if (Value > 50)
                {
                    Value = 50;
                }
            }
        }
    }
}
