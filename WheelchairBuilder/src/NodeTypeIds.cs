namespace WheelchairBuilder
{
	/// <summary>
	/// Node type ids as the chair reports them and the node types of SettingsGlobal.xml list them
	/// (GlobalSettings.GetNodeTypeId gives a uint, so these are uint constants).
	/// </summary>
	public static class NodeTypeIds
	{
		public const uint ACTUATOR = 2;
		public const uint MASTER = 5;
		public const uint LINEAR_ACTUATOR = 6;
		public const uint LINEAR_ACTUATOR_LEFT = 7;
		public const uint LINEAR_ACTUATOR_RIGHT = 8;
	}
}
