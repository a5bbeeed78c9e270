/*
 * Forwards message, timer and client-message notifications, each named by a URI, to an
 * IExchangeServer object reached through .NET Remoting over TCP on this machine's port 2410. Each
 * public call first makes sure the channel and proxy exist through HookServer, then starts the
 * matching remote method with a delegate's BeginInvoke and blocks until it finishes, so the caller
 * waits as for a plain call. The channel and proxy are static, guarded by a lock on the type, and
 * cleared together by ReleaseServer, so the next call builds them again. Socket errors are logged
 * and swallowed, while other exceptions reach the caller.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels;


namespace PellaLor.Enterprise.MailServer
{
    [System.Runtime.InteropServices.ComVisible(false)]
    internal delegate void ProcessTimerDelegate(string timerUri);
    [System.Runtime.InteropServices.ComVisible(false)]
    internal delegate void ProcessMessageDelegate(string messageUri);
    [System.Runtime.InteropServices.ComVisible(false)]
    internal delegate void ProcessClientMessageDelegate(string messageUri, int flags);
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ExchangeServerClient : IDisposable, IExchangeServer
    {

        // Static, as one process can register only one channel under the default name: every
        // client (the pooled handlers share one, but two can be made at once) uses the same.
        private static TcpChannel _channel = null;
        private static IExchangeServer _serverHandle = null;


        public ExchangeServerClient()
        {


        }

        private void HookServer()
        {

            // Locks on the type rather than the instance, as the channel and proxy it guards are
            // shared by all clients.
            lock (typeof(ExchangeServerClient))
            {

                if (_channel == null)
                {
                    // Port 0 lets the system choose any free port for this channel's listening
                    // side.
                    _channel = new TcpChannel(0);
                    ChannelServices.RegisterChannel(_channel);
                }


                if (_serverHandle == null)
                {
                    // GetObject only builds a proxy for the remote URI, so a server that is not
                    // running usually shows up later, as a SocketException from the first remote
                    // call.
                    _serverHandle = (IExchangeServer)Activator.GetObject(typeof(IExchangeServer), "tcp://" + System.Environment.MachineName + ":2410/PellaLorExServer");
                    if (_serverHandle == null)
                    {
                        throw new ApplicationException("Unable to connect to PellaLor Exchange Server Module");
                    }
                }

            }

        }

        private void ReleaseServer()
        {
            lock (typeof(ExchangeServerClient))
            {
                // Channel and proxy are cleared together, so HookServer recreates both on the next
                // call.
                if (_channel != null)
                {
                    ChannelServices.UnregisterChannel(_channel);
                    _channel = null;
                    _serverHandle = null;
                }
            }
        }


        public void ProcessMessage(string messageUri)
        {

            try
            {
                this.HookServer();
                ProcessMessageDelegate processMsgDel = new ProcessMessageDelegate(_serverHandle.ProcessMessage);
                System.IAsyncResult asyncProcessMsgDel = processMsgDel.BeginInvoke(messageUri, null, null);
                
                // After the wait, EndInvoke returns the remote call's outcome and rethrows any
                // exception it raised, which is how a SocketException reaches the catch below.
                WaitHandle.WaitAll(new WaitHandle[] { asyncProcessMsgDel.AsyncWaitHandle });
                processMsgDel.EndInvoke(asyncProcessMsgDel);
                

            }
            catch (System.Net.Sockets.SocketException)
            {
                EventLog.WriteEntry("PellaLor", "Unable to connect to the PellaLor service, ensure PellaLor is running", EventLogEntryType.Error, 1401, (short)1);
                // Dropping the shared channel lets the next notification reconnect from scratch,
                // for example after the service has been restarted.
                this.ReleaseServer();

            }
        }

        public void ProcessTimer(string timerUri)
        {

            try
            {
                this.HookServer();
                ProcessTimerDelegate procTimerDel = new ProcessTimerDelegate(_serverHandle.ProcessTimer);
                System.IAsyncResult asyncProcessTimerDel = procTimerDel.BeginInvoke(timerUri, null, null);

                // Same wait-then-EndInvoke pattern as ProcessMessage, so socket failures from the
                // remote timer call land in the catch below.
                WaitHandle.WaitAll(new WaitHandle[] { asyncProcessTimerDel.AsyncWaitHandle });
                procTimerDel.EndInvoke(asyncProcessTimerDel);

            }
            catch (System.Net.Sockets.SocketException)
            {
                EventLog.WriteEntry("PellaLor", "Unable to connect to the PellaLor service, ensure PellaLor is running", EventLogEntryType.Error, 1401, (short)1);
                this.ReleaseServer();

            }
        }


        public void ProcessClientMessage(string messageUri, int flags)
        {

            try
            {
                this.HookServer();
                ProcessClientMessageDelegate procClientMsgDel = new ProcessClientMessageDelegate(_serverHandle.ProcessClientMessage);
                System.IAsyncResult asyncProcClientMsgDel = procClientMsgDel.BeginInvoke(messageUri, flags, null, null);

                // The raw flags are passed through unchanged, so the server sees every bit the
                // caller received.
                WaitHandle.WaitAll(new WaitHandle[] { asyncProcClientMsgDel.AsyncWaitHandle });
                procClientMsgDel.EndInvoke(asyncProcClientMsgDel);
                

            }
            catch (System.Net.Sockets.SocketException)
            {
                EventLog.WriteEntry("PellaLor", "Unable to connect to the PellaLor service, ensure PellaLor is running", EventLogEntryType.Error, 1401, (short)1);
                this.ReleaseServer();

            }
        }



        public void Dispose()
        {
            // Because the channel and proxy are static, this also drops them for every other
            // instance, whose next call reconnects.
            this.ReleaseServer();
        }

    }


}
