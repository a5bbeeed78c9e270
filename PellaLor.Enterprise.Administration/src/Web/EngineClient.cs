/*
 * Holds one remoting proxy to the engine for the whole process. Current creates the EngineClient
 * on first use and returns its proxy. HookServer creates that proxy lazily after registering a TCP
 * channel. ReleaseServer clears both, so the next call connects again.
 */
namespace PellaLor.Enterprise.Administration.Web
{
	using System;
	using PellaLor.Enterprise.Interface;
	using System.Runtime.Remoting;
	using System.Runtime.Remoting.Channels;
	using System.Runtime.Remoting.Channels.Tcp;

	internal class EngineClient : IDisposable
	{
		public static IEngine Current
		{
			get 
			{
				lock(typeof(EngineClient))
				{
					if (_instance==null)
						_instance = new EngineClient();
				}
				return _instance.GetServer();
			}
		}

		private static  EngineClient _instance = null;
		private IEngine _serverHandle = null;
		private TcpChannel _channel;


		private EngineClient()
		{

		}
		
		public IEngine GetServer() 
		{
			if (_serverHandle == null)
				HookServer();

			return _serverHandle;
		}

		private void HookServer ()
		{
			lock(typeof(EngineClient))
			{
				if(_channel == null)
				{
					// Port 0 lets the remoting system choose a free port.
					_channel = new TcpChannel(0);
					ChannelServices.RegisterChannel(_channel);
				}

				if (_serverHandle == null)
				{
					// The engine is addressed by this machine's own name at the configured port.
					_serverHandle = (IEngine) Activator.GetObject(typeof(IEngine), "tcp://" + System.Environment.MachineName + ":" + PellaLor.Enterprise.Configuration.EnginePort + "/PellaLor/Engine");
					if (_serverHandle == null)
						throw new ApplicationException("Unable to connect to PellaLor Engine Module");
				}
			}
		}

		private void ReleaseServer ()
		{
			lock(typeof(EngineClient))
			{
				if(_channel != null)
				{
					ChannelServices.UnregisterChannel(_channel);
					_channel = null;
					_serverHandle = null;
				}
			}
		}

		public void Dispose ()
		{
			ReleaseServer();
		}
	}
}
