/*
 * A double-buffered, auto-scrolling panel that repaints on every scroll event and focuses itself
 * whenever the mouse moves over it. Each wheel turn moves the vertical scroll position by one
 * unit, clamped to the scroll range. Dispose detaches all three handlers.
 */
#region Using Directives

using System;
using System.Windows.Forms;

#endregion Using Directives

namespace MiriRio
{
    [ClassName("LorvatixScrollPanel")]
    public class LorvatixScrollPanel : LorvatixPanel, IDisposable
    {
        #region Constructors

        public LorvatixScrollPanel()
        {
            AutoScroll = true;
            DoubleBuffered = true;

            Scroll += LorvatixScrollPanel_Scroll;
            MouseMove += LorvatixScrollPanel_MouseMove;
            MouseWheel += MouseWheelEventAction;
        }

        #endregion Constructors

        #region Events

        private void LorvatixScrollPanel_Scroll(object sender, ScrollEventArgs e)
        {
            Refresh();
        }

        private void LorvatixScrollPanel_MouseMove(object sender, MouseEventArgs e)
        {
            Focus();
        }

        private void MouseWheelEventAction(object sender, MouseEventArgs e)
        {
            // A positive Delta scrolls up one unit and anything else scrolls down one, clamped to
            // Minimum and Maximum. At Value 0, for example, an upward turn stays at 0.
            VerticalScroll.Value = e.Delta > 0 ? Math.Max(VerticalScroll.Minimum, VerticalScroll.Value - 1) : Math.Min(VerticalScroll.Maximum, VerticalScroll.Value + 1);
            Refresh();
        }

        #endregion Events

        /// <summary>
        /// Hides the base Dispose, so the handlers are detached only when this is called on this
        /// type or through IDisposable.
        /// </summary>
        public new void Dispose()
        {
            Scroll -= LorvatixScrollPanel_Scroll;
            MouseMove -= LorvatixScrollPanel_MouseMove;
            MouseWheel -= MouseWheelEventAction;

            base.Dispose();
        }
    }
}
