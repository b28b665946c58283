#region Using Directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

#endregion Using Directives

namespace MiriRio
{
    /// <summary>
    /// Lays tabs out in a host panel: the tab buttons share the host's width in one row along
    /// the top, in the order they were added, and every tab's panel fills the rest of the host.
    /// Only the active tab's panel is visible.
    /// </summary>
    [ClassName("LorvatixTabControl")]
    public class LorvatixTabControl : IDisposable
    {
        #region Properties

        public List<LorvatixTabButton> TabButtons { get; private set; }

        #endregion Properties

        #region Fields

        private Panel _host;

        #endregion Fields

        #region Constructors

        public LorvatixTabControl(Panel host, List<LorvatixTabButton> tabButtons = null)
        {
            _host = host;
            TabButtons = new List<LorvatixTabButton>();

            if (tabButtons != null)
            {
                foreach (var tabButton in tabButtons)
                {
                    AddTabButton(tabButton);
                }
            }
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// The tab's panel is sized here, so a caller can lay out its content right after. A tab
        /// added active becomes the only active one; an enabled tab added while no tab is active
        /// becomes active, so a tab control always shows a panel once it has an enabled tab.
        /// </summary>
        public void AddTabButton(LorvatixTabButton tabButton)
        {
            tabButton.TabControl = this;
            TabButtons.Add(tabButton);
            _host.Controls.Add(tabButton);
            _host.Controls.Add(tabButton.Panel);

            Locate();

            if (tabButton.IsActive || (tabButton.IsEnabled && TabButtons.All(tb => !tb.IsActive)))
                tabButton.IsActive = true;
        }

        /// <summary>
        /// The tab and its panel are disposed. When the active tab is removed, the first enabled
        /// tab left becomes active.
        /// </summary>
        public void RemoveTabButton(LorvatixTabButton tabButton)
        {
            if (!TabButtons.Remove(tabButton))
                return;

            var wasActive = tabButton.IsActive;
            Dispose(tabButton);
            Locate();

            if (wasActive)
            {
                var next = TabButtons.FirstOrDefault(tb => tb.IsEnabled);
                if (next != null)
                    next.IsActive = true;
            }
        }

        /// <summary>
        /// Removes and disposes every tab; the host stays and can take new tabs.
        /// </summary>
        public void Clear()
        {
            foreach (var tabButton in TabButtons)
            {
                Dispose(tabButton);
            }
            TabButtons.Clear();
        }

        /// <summary>
        /// Gives every tab button the font and lays the tabs out again in the host's current
        /// size.
        /// </summary>
        public void Redraw(LorvatixFont font)
        {
            foreach (var tabButton in TabButtons)
            {
                tabButton.Redraw(tabButton.Width, font);
            }
            Locate();
        }

        public override string ToString()
        {
            return string.Join(" | ", TabButtons.Select(tb => tb.IsActive ? $"[{tb}]" : tb.ToString()));
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Button i spans from i * width / n to (i + 1) * width / n, so the row fills the host
        /// exactly and the remainder of the division is spread over the buttons.
        /// </summary>
        private void Locate()
        {
            if (TabButtons.Count == 0)
                return;

            var width = _host.ClientSize.Width;
            var height = TabButtons.Max(tb => tb.Height);
            var count = TabButtons.Count;

            for (var i = 0; i < count; i++)
            {
                var left = i * width / count;
                var right = (i + 1) * width / count;

                TabButtons[i].Location = new Point(left, 0);
                TabButtons[i].Size = new Size(right - left, height);
                TabButtons[i].Panel.Location = new Point(0, height);
                TabButtons[i].Panel.Size = new Size(width, Math.Max(0, _host.ClientSize.Height - height));
            }
        }

        private void Dispose(LorvatixTabButton tabButton)
        {
            tabButton.TabControl = null;
            _host.Controls.Remove(tabButton.Panel);
            _host.Controls.Remove(tabButton);
            tabButton.Panel.Dispose();
            tabButton.Dispose();
        }

        #endregion Private Methods

        #region Internal Methods

        internal void DeactivateOthers(LorvatixTabButton active)
        {
            foreach (var tabButton in TabButtons.Where(tb => tb != active && tb.IsActive))
            {
                tabButton.IsActive = false;
            }
        }

        #endregion Internal Methods

        #region IDisposable

        public void Dispose()
        {
            Clear();
        }

        #endregion IDisposable
    }
}
