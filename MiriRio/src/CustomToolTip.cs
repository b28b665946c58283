using System.Windows.Forms;

namespace MiriRio
{
    /// <summary>
    /// The one tool tip of a form, shared by its controls. A tip is shown only while the user
    /// interface settings allow tool tips, unless the caller forces it.
    /// </summary>
    [ClassName("CustomToolTip")]
    public class CustomToolTip : ToolTip
    {
        #region Public Methods

        /// <summary>
        /// The setting is read when the tip is set, so a change of ShowToolTips takes effect for
        /// a control the next time its tip is set.
        /// </summary>
        public void SetToolTip(Control control, string text, bool force)
        {
            SetToolTip(control, force || EnvironmentHandler.UserInterfaceSettings.ShowToolTips ? text : string.Empty);
        }

        #endregion Public Methods
    }
}
