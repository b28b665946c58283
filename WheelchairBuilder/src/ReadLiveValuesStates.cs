namespace WheelchairBuilder
{
	/// <summary>
	/// What the live-value loop of the Settings tab (ReadingSettings) or the Status tab
	/// (ReadingStatus) is doing. A Cancelling state makes the running loop stop at its next step
	/// and return to NotReading; Stopped, the state before any reading has started, is not reading
	/// either.
	/// </summary>
	public enum ReadLiveValuesStates
	{
		NotReading,
		ReadingSettings,
		ReadingStatus,
		CancellingReadingSettings,
		CancellingReadingStatus,
		Stopped = NotReading
	}
}
