using MiriRio;

namespace WheelchairBuilder
{
	/// <summary>
	/// The node statuses the unattended build tells apart. A node's status is the text key the
	/// status table shows (WheelchairNode.Status), so each status is that key; any other key is a
	/// fault.
	/// </summary>
	[ClassName("NodeStatusEnum")]
	public static class NodeStatusEnum
	{
		/// <summary>
		/// What a node holds until a check finds a fault: the verification starts every node (and
		/// every free system id) at SoftwareNotDetected, shown green.
		/// </summary>
		public const TranslationKeys OK = TranslationKeys.SoftwareNotDetected;
		public const TranslationKeys Restart = TranslationKeys.Labels_RestartRequired;
		public const TranslationKeys Calibrated = TranslationKeys.Labels_NodeCalibrated;
		public const TranslationKeys CalibrationRequired = TranslationKeys.Labels_NodeCalibrationRequired;
	}
}
