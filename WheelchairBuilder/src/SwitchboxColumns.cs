namespace WheelchairBuilder
{
	/// <summary>
	/// The editable columns of a switchbox layout table (column 0 holds the actuator's name).
	/// </summary>
	public enum SwitchboxColumns
	{
		Type = 1,
		Page = 2,
		Speed = 3,
		ButtonUp = 4,
		ButtonDown = 5,
		LatchTime = 6,
		Spare1 = 7,
		Spare2 = 8
	}
}
