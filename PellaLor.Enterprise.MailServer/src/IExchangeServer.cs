using System;

namespace PellaLor.Enterprise.MailServer
{
	/// <summary>
	/// The calls the store event sink makes on the Exchange module over remoting
	/// (tcp://machine:2410/PellaLorExServer): ExchangeServer serves them, ExchangeServerClient
	/// forwards them.
	/// </summary>
	public interface IExchangeServer
	{
		void ProcessMessage(string messageUri);
		void ProcessTimer(string timerUri);
		void ProcessClientMessage(string messageUri, int flags);
	}
}
