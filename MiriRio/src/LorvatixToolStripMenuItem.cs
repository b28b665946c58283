/*
 * Builds a deep copy of a menu item together with its submenu tree. Clone creates a new item and
 * hands it the source's event handlers. It then copies the appearance, behaviour, shortcut and
 * merge settings, and recurses into each dropdown child of the same class, so the copy carries the
 * whole nested menu.
 */
using System;
using System.Windows.Forms;

namespace MiriRio {
    public class LorvatixToolStripMenuItem : ToolStripMenuItem, ICloneable {
        /// <summary>
        /// Returns a fresh item of this class typed as object, so callers cast it back, as the
        /// recursive call below does for each child.
        /// </summary>
        public object Clone() {
            LorvatixToolStripMenuItem item = new LorvatixToolStripMenuItem();
            // Adds each delegate in the source's event list to the copy's list, so handlers
            // subscribed on the source also run when the copy raises the same event.
            item.Events.AddHandlers(this.Events);

            item.AccessibleName           = AccessibleName;
            item.AccessibleRole           = AccessibleRole;
            item.Alignment                = Alignment;
            item.AllowDrop                = AllowDrop;
            item.Anchor                   = Anchor;
            item.AutoSize                 = AutoSize;
            item.AutoToolTip              = AutoToolTip;
            item.BackColor                = BackColor;
            item.BackgroundImage          = BackgroundImage;
            item.BackgroundImageLayout    = BackgroundImageLayout;
            item.Checked                  = Checked;
            item.CheckOnClick             = CheckOnClick;
            item.CheckState               = CheckState;
            item.DisplayStyle             = DisplayStyle;
            item.Dock                     = Dock;
            item.DoubleClickEnabled       = DoubleClickEnabled;
            item.Enabled                  = Enabled;
            item.Font                     = Font;
            item.ForeColor                = ForeColor;
            item.Image                    = Image;
            item.ImageAlign               = ImageAlign;
            item.ImageScaling             = ImageScaling;
            item.ImageTransparentColor    = ImageTransparentColor;
            item.Margin                   = Margin;
            item.MergeAction              = MergeAction;
            item.MergeIndex               = MergeIndex;
            item.Name                     = Name;
            item.Overflow                 = Overflow;
            item.Padding                  = Padding;
            item.RightToLeft              = RightToLeft;
            item.ShortcutKeys             = ShortcutKeys;
            item.ShowShortcutKeys         = ShowShortcutKeys;
            item.Tag                      = Tag;
            item.Text                     = Text;
            item.TextAlign                = TextAlign;
            item.TextDirection            = TextDirection;
            item.TextImageRelation        = TextImageRelation;
            item.ToolTipText              = ToolTipText;
            item.Available                = Available;
            // Size is copied only for fixed-size items, because with AutoSize on the copy measures
            // itself from its own text, image and font.
            if (!AutoSize) {
                item.Size                 = Size;
            }

            // Children of any other ToolStripItem type, such as separators, are skipped, so the
            // copy's dropdown holds only cloned items of this class, each built by the same
            // recursion.
            foreach (ToolStripItem subItem in DropDownItems) {
                var subItemLorvatix = subItem as LorvatixToolStripMenuItem;
                if (subItemLorvatix != null) {
                    item.DropDownItems.Add((ToolStripItem)subItemLorvatix.Clone());
                }
            }
            return item;
        }
    }
}
