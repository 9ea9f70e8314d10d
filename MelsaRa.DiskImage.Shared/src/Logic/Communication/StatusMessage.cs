/*
 * Carries one message for MessageStream. Action says which other field matters, and each
 * constructor sets Action along with that field, such as BackupID for Start or Progress for
 * UpdateProgress. Text and Checksum default to empty strings, and BackupID defaults to Guid.Empty.
 */
using MelsaRa.DiskImage.Shared.Logic.Status;
using System;
using System.Xml.Serialization;

namespace MelsaRa.DiskImage.Shared.Logic.Communication
{
	public class StatusMessage
	{
		public enum ActionEnum
		{
			None,
			Hello,
			Start,
			UpdateStatus,
			UpdateText,
			UpdateProgress
		}
		public ActionEnum Action { get; set; }
		public string Text { get; set; } = string.Empty;
		public int Progress { get; set; }
		public ProgressEnum Status { get; set; }
		public Guid BackupID { get; set; } = Guid.Empty;
		/// <summary>
		/// MessageStream fills this in before sending and checks it on receipt; it is not part of
		/// the text it is computed from.
		/// </summary>
		public string Checksum { get; set; } = string.Empty;

		public bool IsStart => Action == ActionEnum.Start;
		public bool IsUpdateStatus => Action == ActionEnum.UpdateStatus;
		public bool IsUpdateProgress => Action == ActionEnum.UpdateProgress;
		public bool IsUpdateText => Action == ActionEnum.UpdateText;
		public bool IsUpdate => IsUpdateStatus || IsUpdateProgress || IsUpdateText;
		public bool IsHello => Action == ActionEnum.Hello;

		public StatusMessage(Guid backupID)
		{
			Action = ActionEnum.Start;
			BackupID = backupID;
		}
		public StatusMessage(int progress)
		{
			Action = ActionEnum.UpdateProgress;
			Progress = progress;
		}
		public StatusMessage(ActionEnum action, ProgressEnum status)
		{
			Action = action;
			Status = status;
		}
		public StatusMessage(ActionEnum action, string text)
		{
			Action = action;
			Text = text;
		}
		public StatusMessage(ActionEnum action)
		{
			Action = action;
		}
		/// <summary>
		/// XmlSerializer needs this public parameterless constructor to rebuild a message on
		/// receipt.
		/// </summary>
		public StatusMessage()
		{
		}
	}
}
