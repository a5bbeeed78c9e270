/*
 * Reads the SMTP host and port from a registry key at construction, falling back to
 * Configuration.ExchangeServerName and port 25. Each send builds a new Smtp object through the
 * Smtp property, which sets host and port and turns on authentication only when stored credentials
 * decrypt and validate. SendRaw tries the Exchange send method first and, if that throws, switches
 * to Network for one more attempt. SendMail wraps SendRaw and turns any exception into false.
 */
namespace PellaLor.Enterprise
{
    using System;
    using Microsoft.Win32;
    using PellaLor.Enterprise.Data;
    using PellaLor.Enterprise.Diagnostics;
    using PellaLor.Enterprise.Resources;
    using PellaLor.Enterprise.Web;
    using PellaLor.Enterprise.Web.Mail;

    /// <summary>
    ///		Sends notification mail messages using SMTP.
    /// </summary>
    public class SMTP : IDisposable
    {
        #region Constants

        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE read by LoadSettings for the SMTPServer and SMTPPort
        /// values.
        /// </summary>
        internal const string SW_REGISTRY_ROOT = "Software\\PellaLor\\Enterprise\\Settings\\Notification";

        #endregion

        /// <summary>
        /// Construct Smtp object that is used to send HTML/plain text mail messages.
        /// </summary>
        public SMTP()
        {
            // LoadSettings is virtual, so an override in a derived class runs here, before that
            // class's own constructor body.
            LoadSettings();
        }

        #region Implementation

        #region Attributes

        private readonly object SyncObject = new object();

        /// <summary>
        /// These defaults remain when LoadSettings throws before assigning either field.
        /// </summary>
        protected string _smtpServer = "localhost";
        protected int _smtpPort = 25;

        #endregion

        #region Internal

        /// <summary>
        ///		Load the current settings from the registry.
        /// </summary>
        protected virtual void LoadSettings()
        {
            RegistryKey rkRoot;

            lock (this.SyncObject)
            {
                try
                {
                    // Open the root key
                    rkRoot = Registry.LocalMachine.OpenSubKey(
                        SW_REGISTRY_ROOT);

                    if (rkRoot != null)
                    {
                        // A missing SMTPServer value falls back to the Exchange server name, and a
                        // missing SMTPPort falls back to 25, so a partly filled key still yields
                        // both settings.
                        _smtpServer = Convert.ToString(
                            rkRoot.GetValue("SMTPServer", Configuration.ExchangeServerName));

                        // A non-numeric port value throws here and is caught below, so the server
                        // just read is kept while the port keeps its previous value.
                        _smtpPort = Convert.ToInt32(
                            rkRoot.GetValue("SMTPPort", 25));

                        rkRoot.Close();
                        rkRoot = null;
                    }
                    else
                    {
                        _smtpServer = Configuration.ExchangeServerName;
                        _smtpPort = 25;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged, so construction still succeeds with the defaults or
                    // with whatever was assigned before the failure.
                    ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.ERROR);
                }
            }
        }

        #endregion

        #region IMail

        /// <summary>
        /// Send the E-Mail with the configured method.
        /// </summary>
        /// <param name="mail"></param>
        /// <returns></returns>
        public bool SendMail(IMail mail)
        {
            bool result = false;
            try
            {
                // Any exception, including a failure of the second Network attempt, becomes a
                // false result.
                result = this.SendRaw(mail);
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Send mail to the specified account using SMTP.
        /// </summary>
        /// <param name="mail"></param>
        /// <returns></returns>
        public bool SendRaw(IMail mail)
        {
            bool result = false;
            // Each call builds a new Smtp object with fresh credentials, so no connection state
            // carries over between sends.
            Smtp smtp = this.Smtp;
            smtp.SendUsing = Smtp.SendMethod.Exchange;
            bool retry = true;
            // The loop runs at most twice: once with Exchange and, after a failure, once with
            // Network.
            while(retry)
            {
                try
                {
                    result = smtp.SendRaw(mail);
                    retry = false;
                }
                catch(Exception ex)
                {
                    Smtp.SendMethod currMethod = smtp.SendUsing;
                    if(currMethod == Smtp.SendMethod.Exchange)
                    {
                        // retry stays true here, so the loop repeats the send with the Network
                        // method.
                        smtp.SendUsing = Smtp.SendMethod.Network;
                    }
                    else
                    {
                        result = false;
                        retry = false;
                        // The Network attempt also failed, so the exception goes to the caller,
                        // and SendMail turns it into false.
                        throw ex;
                    }
                }
            }

            return result;            
        }       

        /// <summary>
        /// Get the SMTP connection describing object.
        /// </summary>
        public Smtp Smtp
        {
            get 
            {
                Smtp smtp = null;

                try
                {
                    // Made first, so that mail goes out unauthenticated when the credentials
                    // cannot be read.
                    smtp = new Smtp();
                    
                    smtp.Host = this._smtpServer;
                    smtp.Port = this._smtpPort;

                    System.Data.DataSet dsDetails = IDataManager.Current.GetUserAccountCredentials();

                    ISecurity security = EngineBase.Current.Security;

                    // Column 0 holds the user name, column 1 the password and column 2 the domain,
                    // and each is decrypted separately.
                    System.Data.DataRow row = dsDetails.Tables[0].Rows[0];

                    string userName = security.AsymmetricDecryptString(row[0].ToString());
                    string password = security.AsymmetricDecryptString(row[1].ToString());
                    string primaryDomain = security.AsymmetricDecryptString(row[2].ToString());

                    // Authentication is used only when both the user name and the password are
                    // non-empty and the user directory accepts them; otherwise mail is sent
                    // unauthenticated.
                    if (userName.Length != 0 && password.Length != 0 && 
                        EngineBase.Current.UserDirectory.ValidateCredentials(userName, password, primaryDomain))
                    {
                            smtp.Username = userName;
                            smtp.Password = password;
                            smtp.Authenticate = true;
                    }
                    else
                    {
                            smtp.Authenticate = false;
                    }
                }
                catch (Exception ex)
                {
					ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.WARN);
                }

                return smtp; 
			}
		}

		#endregion

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Holds no resources, so there is nothing to release.
		/// </summary>
		public virtual void Dispose()
		{
		}

		#endregion
	}

  
}
