using System;

namespace PellaLor.Enterprise.Interface
{
	/// <summary>
	/// Disposable, so the holder should dispose each message once filtering is done.
	/// </summary>
	public interface IMailMessage : IDisposable
	{
		string SenderEmail { get; }
		string[] Headers { get; }
		string MessageBody { get; }
		string[] ToEmail { get; }
		string[] BccEmail { get; }
		string[] CcEmail { get; }
		string OrginalMessage { get; }
		string[] Attachments { get; }

		/// <summary>
		/// Tells whether OrginalMessage carries the specified original text.
		/// </summary>
		bool IsSpecifiedOriginalMessage { get; }
		void SetHeader(string headerName, string headerValue);
		IUser Owner { get; }
		string[] ClientMessages { get; }
		string Subject { get; }

		/// <summary>
		/// The filter that decided on the message; the processing queue sets it for the blocking
		/// queue and the statistics.
		/// </summary>
		string BlockedByFilterGUID { get; set; }
		
	}
}
