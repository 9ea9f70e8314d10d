/*
 * Holds an operation's state; IsCancelled is true only for Cancelled.
 */
namespace MelsaRa.DiskImage.Shared.Logic.Communication
{
	public class ProgressState
	{
		public enum StateType
		{
			Running,
			Finished,
			Cancelled,
			Failed
		}
		public bool IsCancelled => State == StateType.Cancelled;

		public StateType State { get; set; }
	}
}
