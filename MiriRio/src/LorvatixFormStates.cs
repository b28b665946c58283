namespace MiriRio
{
    /// <summary>
    /// This enumerator gives a number to each form state.
    /// </summary>
    public enum LorvatixFormStates
    {
        /// <summary>
        /// Maximized is 1 and Minimized is 2, the reverse of Windows Forms FormWindowState, so a
        /// direct cast between the two enums swaps these states.
        /// </summary>
        Normal      = 0, //!< Form is normal-sized
        Maximized   = 1, //!< Form is maximized
        Minimized   = 2, //!< Form is minumized
        /// <summary>
        /// FullScreen has no FormWindowState counterpart.
        /// </summary>
        FullScreen  = 3  //!< Form state is full screen
    }
}
