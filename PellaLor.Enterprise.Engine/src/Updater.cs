/*
 * Schedules, downloads and installs updates for three product kinds (Core, SEM and OWA), and also
 * launches a repair installer and a COM+ configuration step. Schedule settings live under a
 * registry key in HKLM. LoadSettings reads them into the fields, SetSettings writes them and then
 * reloads with a timer restart, and GetSettings returns them as a one-row DataSet whose column
 * positions SetSettings reads back. Start creates one TaskTimer per enabled product; each timer
 * callback asks FileUpdater for a Major update flagged AutoUpdate, runs Update synchronously when
 * one exists, then rebuilds its own timer. SyncObject serialises settings loads, callbacks and
 * installs, and _updateInProgress stops a second install from starting while one is marked as
 * running.
 */
using System ;
using System.Data;
using System.Diagnostics ;
using System.Configuration;
using PellaLor.Enterprise.Configuration.Plugins.Email;
using PellaLor.Enterprise.Configuration;
using PellaLor.Enterprise.Data.Connection;
using PellaLor.Enterprise.Diagnostics;
using PellaLor.Enterprise.License;
using PellaLor.Enterprise.Security;
using PellaLor.Enterprise.Tools;
using PellaLor.Enterprise.Tools.OS;
using PellaLor.Enterprise.Tools.IO;

namespace PellaLor.Enterprise
{
	/// <summary>
	/// Created internally. Timers exist only after Start, or after SetSettings, which reloads the
	/// settings and resets the timers.
	/// </summary>
	public class Updater : IUpdater, IConfigurable, IDisposable
	{
		/// <summary>
		/// Subkey of HKLM shared by GetSettings, SetSettings and LoadSettings; all three read or
		/// write the same value names under it.
		/// </summary>
		internal const string SW_REGISTRY_ROOT = @"Software\PellaLor\Enterprise\Settings\Update";

		private bool _disposed = false;

		/// <summary>
		/// Guards the settings fields, the timers and _updateInProgress. C# lock is re-entrant on
		/// the same thread, so a timer callback that already holds it can call Update, which locks
		/// it again, without deadlocking.
		/// </summary>
		private readonly object SyncObject = new object () ;

		/// <summary>
		/// Per-product switches loaded from the registry; ResetTimers creates a timer only for the
		/// products that are switched on.
		/// </summary>
		protected bool _bUpdateCore = false ;
		protected bool _bUpdateSEM = false ;
		protected bool _bUpdateOWA = false;
		/// <summary>
		/// Null whenever no schedule is active for that product; StopTimer disposes a timer and
		/// nulls the field through its ref parameter.
		/// </summary>
		protected PellaLor.Enterprise.Tools.TaskTimer _timerCoreUpdater = null ;
		protected PellaLor.Enterprise.Tools.TaskTimer _timerSEMUpdater = null ;
		protected PellaLor.Enterprise.Tools.TaskTimer _timerOWAUpdater = null ;

		/// <summary>
		/// Defaults used until LoadSettings finds the registry key. The minute fields are never
		/// read from the registry, so only these hard-coded minutes reach the timers.
		/// </summary>
		protected UPDATEDAYS _updateCoreDay = UPDATEDAYS.EVERY_DAY ;
		protected short _updateCoreHour = 0 ;
		protected short _updateCoreMinute = 5;

		protected UPDATEDAYS _updateSEMDay = UPDATEDAYS.EVERY_DAY ;
		protected short _updateSEMHour = 0 ;
		protected short _updateSEMMinute = 0 ;

		protected UPDATEDAYS _updateOWADay = UPDATEDAYS.EVERY_DAY ;
		protected short _updateOWAHour = 10 ;
		protected short _updateOWAMinute = 10 ;

		/// <summary>
		/// Filled by LoadSettings from the UpdateUrl value.
		/// </summary>
		protected string _updateUrl = "" ;
		/// <summary>
		/// Decrypted account credentials, set by Update for SEM and by ConfigureCOM. DoConfigureCOM
		/// adds them to its arguments only when all three are non-null.
		/// </summary>
		protected string _username = null;
		protected string _password = null;
		protected string _domain = null;
		/// <summary>
		/// Set under SyncObject before an install starts; while it is true, Update, RunRepair and
		/// DoConfigureCOM return without doing anything.
		/// </summary>
		protected bool _updateInProgress = false ;
		/// <summary>
		/// Progress text exposed through UpdateStatus: "Downloading update", then "Updating
		/// installation", or an "Error:" message after the retries run out.
		/// </summary>
		protected string _updateStatus = "" ;

		/// <summary>
		/// Values 0 to 6 follow a Sunday-first week, and -1 means daily; ResetTimer maps each value
		/// to a TaskTimer recurrence.
		/// </summary>
		public enum UPDATEDAYS : int
		{
			EVERY_DAY	= -1,
			SUNDAY		= 0,
			MONDAY		= 1,
			TUESDAY		= 2,
			WEDNESDAY	= 3,
			THURSDAY	= 4,
			FRIDAY		= 5,
			SATURDAY	= 6
		}
		/// <summary>
		/// Loads the settings without starting timers; Start must be called for scheduled checks to
		/// run.
		/// </summary>
		internal Updater()
		{
			LoadSettings( false ) ;
		}
		/// <summary>
		/// Dispose(false) only marks the instance disposed; the timers are released only through
		/// the public Dispose.
		/// </summary>
		~Updater()
		{
			Dispose( false );
		}

		public string UpdateStatus
		{
			get { return _updateStatus ; }
		}
		/// <summary>
		/// Always queries with the fixed LCID 2057. Returns true when any returned row carries the
		/// requested type, and false when the table is empty, for example because CheckForUpdates
		/// caught an error or OWA is not installed.
		/// </summary>
		public virtual bool IsUpdateAvailable( UpdateProductTypeEnum updateProductType, UpdateTypeEnum updateType )
		{
			bool ret = false ;
			using ( DataSet ds = CheckForUpdates( updateProductType, 2057 ) )
			{
				foreach ( DataRow row in ds.Tables[ 0 ].Rows )
				{
					if ( updateType == ( UpdateTypeEnum ) row[ "UpdateType" ] )
					{
						ret = true ;
						break ;
					}
				}
			}
			return ret ;
		}

		/// <summary>
		/// Always returns a DataSet holding the "UpdateInfo" table with the five columns below,
		/// even if the query fails. Errors are published rather than thrown, and the set is
		/// returned with whatever rows were loaded before the failure.
		/// </summary>
		public virtual DataSet CheckForUpdates( UpdateProductTypeEnum updateProductType, int languageLCID )
		{
			DataSet updateInfoSet = new DataSet() ;
			DataTable updateInfo = updateInfoSet.Tables.Add( "UpdateInfo" ) ;

			updateInfo.BeginInit() ;
			updateInfo.Columns.Add( "Version", System.Type.GetType( "System.String" ) ) ;
			updateInfo.Columns.Add( "AutoUpdate", System.Type.GetType( "System.Boolean" ) ) ;
			updateInfo.Columns.Add( "Description", System.Type.GetType( "System.String" ) ) ;
			updateInfo.Columns.Add( "ReleaseHistoryUrl", System.Type.GetType( "System.String" ) ) ;
			updateInfo.Columns.Add( "UpdateType", typeof( UpdateTypeEnum ) ) ;
			updateInfo.EndInit() ;

			try
			{
				// OWA is queried only when its plugin is installed; otherwise the table stays
				// empty.
				if ( updateProductType != UpdateProductTypeEnum.OWA || Configuration.OWAPluginInstalled )
				{
					updateInfo.BeginLoadData() ;
					// CheckForUpdate replaces a null reply with an empty array, so the loop needs
					// no null check.
					Web.SEMConnect.UpdateResponseInfo[] responses = CheckForUpdate( updateProductType, languageLCID ) ;

					// store response in ds
					foreach ( Web.SEMConnect.UpdateResponseInfo response in responses )
					{
						DataRow row = updateInfo.NewRow() ;
						row[ "Version" ] = response.Version ;
						row[ "AutoUpdate" ] = response.AutoUpdate ;
						row[ "Description" ] = response.Description ;
						row[ "ReleaseHistoryUrl" ] = response.ReleaseHistoryUrl ;
						// Maps the service's update type to the local enum. A type outside these
						// three cases leaves the cell unset.
						switch ( response.UpdateType )
						{
							case PellaLor.Enterprise.Web.SEMConnect.UpdateTypeEnum.Major :
								row[ "UpdateType" ] = UpdateTypeEnum.Major ;
								break ;
							case PellaLor.Enterprise.Web.SEMConnect.UpdateTypeEnum.Minor :
								row[ "UpdateType" ] = UpdateTypeEnum.Minor ;
								break ;
							case PellaLor.Enterprise.Web.SEMConnect.UpdateTypeEnum.Fix :
								row[ "UpdateType" ] = UpdateTypeEnum.Fix ;
								break ;
						}
                        
						updateInfo.Rows.Add( row ) ;
					}
					updateInfo.EndLoadData() ;
					// Marks the loaded rows as unchanged, so callers start from a table with no
					// pending edits.
					updateInfo.AcceptChanges() ;
				}
			}
			catch ( Exception e )
			{
				ExceptionManager.Publish( e ) ;
			}
			return updateInfoSet ;
		}

		/// <summary>
		/// When async is true the call returns at once; any result or exception stays on the
		/// background work started by AsyncHelper.FireAndForget.
		/// </summary>
		public virtual void Update( UpdateProductTypeEnum updateProductType, UpdateTypeEnum updateType, int languageLCID, bool async )
		{
			if ( async )
			{
				UpdateDelegate work = new UpdateDelegate( this.Update ) ;
				// The argument array must follow UpdateDelegate's parameter order: product, type,
				// LCID.
				AsyncHelper.FireAndForget( work, new object[] {updateProductType, updateType, languageLCID} ) ;
			}
			else
			{
				this.Update( updateProductType, updateType, languageLCID ) ;
			}
		}

		/// <summary>
		/// Maps the product and update type to the service enums, returning silently on unknown
		/// values. For SEM it validates the stored account first. Under SyncObject it downloads and
		/// installs every offered update whose type matches, retrying each download.
		/// </summary>
		public virtual void Update( UpdateProductTypeEnum updateProductType, UpdateTypeEnum updateType, int languageLCID )
		{
			string updateTypeName = "" ;
			PellaLor.Enterprise.Web.SEMConnect.ProductTypeEnum product ;
			switch ( updateProductType )
			{
				case UpdateProductTypeEnum.Core:
					product = PellaLor.Enterprise.Web.SEMConnect.ProductTypeEnum.SFSE ;
					updateTypeName = "Core" ;
					break ;
				case UpdateProductTypeEnum.SEM:
					product = PellaLor.Enterprise.Web.SEMConnect.ProductTypeEnum.SEM ;
					updateTypeName = "SEM" ;
					break;
				case UpdateProductTypeEnum.OWA:
					product = PellaLor.Enterprise.Web.SEMConnect.ProductTypeEnum.OWA ;
					updateTypeName = "OWA" ;
					break;
				default:
					return ;
			}
			PellaLor.Enterprise.Web.SEMConnect.UpdateTypeEnum targetUpdateType ;
			switch ( updateType )
			{
				case UpdateTypeEnum.Major :
					targetUpdateType = PellaLor.Enterprise.Web.SEMConnect.UpdateTypeEnum.Major ;
					break ;
				case UpdateTypeEnum.Minor :
					targetUpdateType = PellaLor.Enterprise.Web.SEMConnect.UpdateTypeEnum.Minor ;
					break ;
				case UpdateTypeEnum.Fix :
					targetUpdateType = PellaLor.Enterprise.Web.SEMConnect.UpdateTypeEnum.Fix ;
					break ;
				default:
					return ;
			}
			// SEM installs need the service account. The first row of the credential table holds
			// the encrypted username, password and domain in columns 0 to 2. If validation fails,
			// the method returns without changing the status.
			if ( updateProductType == UpdateProductTypeEnum.SEM )
			{
				ISecurity security = EngineBase.Current.Security ;
				DataSet ds = IDataManager.Current.GetUserAccountCredentials() ;
				DataTable dt = ds.Tables[ 0 ] ;
				DataRow row = dt.Rows[ 0 ] ;
				_username = security.AsymmetricDecryptString( row[ 0 ].ToString() ) ;
				_password = security.AsymmetricDecryptString( row[ 1 ].ToString() ) ;
				_domain = security.AsymmetricDecryptString( row[ 2 ].ToString() );

				if ( !EngineBase.Current.UserDirectory.ValidateCredentials( _username, _password, _domain ) )
				{
					return ;
				}
			}
			lock ( SyncObject )
			{
				// A second call while an install is marked running does nothing, so overlapping
				// timer and manual requests are dropped, not queued.
				if ( !_updateInProgress )
				{
					_updateStatus = "Downloading update" ;
					_updateInProgress = true ;
					try
					{
                    
						using( FileUpdater updater = new FileUpdater() )
						{
							// Every response whose type matches is installed in turn, so two
							// matching responses lead to two download-and-install cycles.
							Web.SEMConnect.UpdateResponseInfo[] responses = updater.GetUpdateInfo( languageLCID, product ) ;
							foreach ( Web.SEMConnect.UpdateResponseInfo response in responses )
							{
								if ( targetUpdateType == response.UpdateType )
								{
									// Up to 50 download attempts with 1000 ms between them. After
									// 50 failures there have been 49 sleeps, about 49 seconds, all
									// while SyncObject is held, so callbacks and LoadSettings wait
									// for that time.
									int tryCount = 50 ;
									int waitTime = 1000 ;
									do
									{
										if ( updater.DownloadUpdateFile( response ) )
										{
											// Zero ends the do-while after this single install.
											tryCount = 0 ;
											_updateStatus = "Updating installation" ;
											switch ( updateProductType )
											{
												case UpdateProductTypeEnum.Core :
													// Core and OWA pass a command-line switch; SEM
													// passes the decrypted account so the installer can
													// run under it.
													updater.DoUpdate( "/ucore", false ) ;
													break ;
												case UpdateProductTypeEnum.SEM :
													updater.DoUpdate( _username, _password, _domain, true ) ;
													break ;
												case UpdateProductTypeEnum.OWA :
													updater.DoUpdate( "/uowa", false ) ;
													break ;
											}
										}
										else
										{
											tryCount-- ;
											// Zero here means the last attempt has failed, so the
											// error branch runs instead of another sleep.
											if ( tryCount != 0 )
											{
												System.Threading.Thread.Sleep( waitTime ) ;
											}
											else
											{
												_updateStatus = "Error:Failed to download update" ;
												string message = "";

												switch ( updateProductType )
												{
													case UpdateProductTypeEnum.Core :
														message = "Core update" ;
														break ;
													case UpdateProductTypeEnum.SEM :
														message = "SEM update" ;
														break ;
													case UpdateProductTypeEnum.OWA :
														message = "OWA update" ;
														break ;
												}
												// For Core this publishes "Failed to download Core
												// update" and logs "Core: Failed to download Core
												// update".
												NotificationManager.PublishMessage( "Failed to download " + message ) ;
												ActivityLog.LogActivityEvent(
													ACTIVITY_TYPE.SYSTEMHANDLING,
													STATUS_TYPE.ERROR,
													string.Format( "{0}: Failed to download {1}", updateTypeName, message ) ) ;
											}
										}
									} while ( tryCount != 0 ) ;
								}
							}
						}
					}
					catch ( Exception e )
					{
						ExceptionManager.Publish( e ) ;
					}
					finally
					{
						// Cleared even after an exception, so a failed install does not block
						// later ones; _updateStatus keeps its last text.
						_updateInProgress = false ;
					}
				}
			}
		}

		/// <summary>
		/// Maps the product to the service enum and asks a short-lived FileUpdater for update info.
		/// Never returns null: unknown products and null replies both give an empty array.
		/// </summary>
		protected PellaLor.Enterprise.Web.SEMConnect.UpdateResponseInfo[] CheckForUpdate( UpdateProductTypeEnum updateProductType, int languageLCID )
		{
			PellaLor.Enterprise.Web.SEMConnect.UpdateResponseInfo[] ret = null ;

			PellaLor.Enterprise.Web.SEMConnect.ProductTypeEnum product ;

			switch ( updateProductType )
			{
				case UpdateProductTypeEnum.Core:
					product = PellaLor.Enterprise.Web.SEMConnect.ProductTypeEnum.SFSE ;
					break ;
				case UpdateProductTypeEnum.SEM:
					product = PellaLor.Enterprise.Web.SEMConnect.ProductTypeEnum.SEM ;
					break;
				case UpdateProductTypeEnum.OWA:
					product = PellaLor.Enterprise.Web.SEMConnect.ProductTypeEnum.OWA ;
					break;
				default:
					return new PellaLor.Enterprise.Web.SEMConnect.UpdateResponseInfo[0] ;
			}

			using( FileUpdater updater = new FileUpdater() )
			{
				ret = updater.GetUpdateInfo( languageLCID, product ) ;
			}

			if( ret != null ) return ret;
			return new PellaLor.Enterprise.Web.SEMConnect.UpdateResponseInfo[0] ;
		}

		/// <summary>
		/// Reads sfins000.exe from the assembly folder; the return value comes from
		/// FileUtilities.LoadFileRaw.
		/// </summary>
		public virtual bool GetRepairFileRaw( out byte[] content )
		{
			string filename = System.IO.Path.Combine( Configuration.AssemblyPath, "sfins000.exe" );
			return FileUtilities.LoadFileRaw( filename, out content );
		}

		/// <summary>
		/// Overwrites sfins000.exe in the assembly folder, the file RunRepair later copies and
		/// runs.
		/// </summary>
		public virtual void SetRepairFileRaw( byte[] content )
		{
			string filename = System.IO.Path.Combine( Configuration.AssemblyPath, "sfins000.exe" );
			FileUtilities.SaveFileRaw( filename, content );
		}

		/// <summary>
		/// Copies the repair executable to TEMP and launches it through FileUpdater.DoUpdate with
		/// the "/u" switch and the service account. The in-progress flag is cleared here only when
		/// an exception is caught, so after a launch Update, RunRepair and DoConfigureCOM on this
		/// instance skip their work.
		/// </summary>
		public virtual void RunRepair()
		{
			try
			{
				lock ( SyncObject )
				{
					if ( !_updateInProgress )
					{
						_updateInProgress = true ;
						ActivityLog.LogActivityEvent( ACTIVITY_TYPE.UPDATEHANDLING, STATUS_TYPE.NORMAL, "Running Repair" ) ;
						string username, password, domain ;
						EngineBase.Current.Security.GetUserAccountCredentials( out username, out password, out domain );
						string realPath = System.IO.Path.Combine( Configuration.AssemblyPath, "sfins000.exe" );
						// Built from the TEMP environment variable plus a backslash and the file
						// name.
						string tempPath = Environment.GetEnvironmentVariable( "TEMP" ) + "\\sfins000.exe";
						// File.Copy without the overwrite flag throws when the target exists, so
						// any earlier copy is deleted first.
						FileUtilities.DeleteFile( tempPath ) ;
						System.IO.File.Copy( realPath, tempPath ) ;
						PellaLor.Enterprise.FileUpdater.DoUpdate(
							"/u",
							username, password, domain,
							false,
							Environment.GetEnvironmentVariable( "TEMP" ),
							tempPath );
					}
				}
			}
			catch ( Exception e )
			{
				ExceptionManager.Publish( e ) ;
				_updateInProgress = false ;
			}
		}

		/// <summary>
		/// Always returns false, so no update check is requested at startup.
		/// </summary>
		public virtual bool DoStartupCheckForUpdate()
		{
			return false ;
		}

		/// <summary>
		/// Builds a one-row "UpdateSettings" table. Columns 0 to 10 are read by position in
		/// SetSettings, so their order is a contract between the two methods.
		/// </summary>
		public System.Data.DataSet GetSettings()
		{
			System.Data.DataSet updateInfoSet = new System.Data.DataSet() ;
			System.Data.DataTable updateInfo = updateInfoSet.Tables.Add( "UpdateSettings" ) ;

			updateInfo.BeginInit() ;
			updateInfo.Columns.Add( "UpdateUrl", System.Type.GetType( "System.String" ) ) ;
			updateInfo.Columns.Add( "UpdateCore", System.Type.GetType( "System.Boolean" ) ) ;
			updateInfo.Columns.Add( "UpdateCoreDay", System.Type.GetType( "System.Int16" ) ) ;
			updateInfo.Columns.Add( "UpdateCoreHour", System.Type.GetType( "System.Int16" ) ) ;
			updateInfo.Columns.Add( "UpdateSEM", System.Type.GetType( "System.Boolean" ) ) ;
			updateInfo.Columns.Add( "UpdateSEMDay", System.Type.GetType( "System.Int16" ) ) ;
			updateInfo.Columns.Add( "UpdateSEMHour", System.Type.GetType( "System.Int16" ) ) ;
			updateInfo.Columns.Add( "UpdateOWA", System.Type.GetType( "System.Boolean" ) ) ;
			updateInfo.Columns.Add( "UpdateOWADay", System.Type.GetType( "System.Int16" ) ) ;
			updateInfo.Columns.Add( "UpdateOWAHour", System.Type.GetType( "System.Int16" ) ) ;
			updateInfo.Columns.Add( "OWAInstalled", System.Type.GetType( "System.Boolean" ) ) ;
			updateInfo.EndInit() ;

			// Opened read-only; null when the key has never been written, in which case the
			// hard-coded defaults below fill the row.
			Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( SW_REGISTRY_ROOT ) ;
			DataRow row = updateInfo.NewRow() ;
			if( key != null )
			{
				// Each missing value falls back to the same default that LoadSettings uses: every
				// day (-1) at hour 0, or hour 10 for OWA.
				row[ 0 ] = Convert.ToString( key.GetValue( "UpdateUrl", @"http://updates.example/download/enterprise/" ) ) ;
				row[ 1 ] = Convert.ToBoolean( key.GetValue( "UpdateCore", true ) ) ;
				row[ 2 ] = Convert.ToInt16( key.GetValue( "UpdateCoreDay", -1 ) ) ;
				row[ 3 ] = Convert.ToInt16( key.GetValue( "UpdateCoreHour", 0 ) ) ;
				row[ 4 ] = Convert.ToBoolean( key.GetValue( "UpdateSEM", true ) ) ;
				row[ 5 ] = Convert.ToInt16( key.GetValue( "UpdateSEMDay", -1 ) ) ;
				row[ 6 ] = Convert.ToInt16( key.GetValue( "UpdateSEMHour", 0 ) ) ;
				row[ 7 ] = Convert.ToBoolean( key.GetValue( "UpdateOWA", true ) ) ;
				row[ 8 ] = Convert.ToInt16( key.GetValue( "UpdateOWADay", -1 ) ) ;
				row[ 9 ] = Convert.ToInt16( key.GetValue( "UpdateOWAHour", 10 ) ) ;
				// Reflects the current installation, not the registry; SetSettings does not write
				// it back.
				row[ 10 ] = Configuration.OWAPluginInstalled;
				key.Close() ;
			}
			else
			{
				row[ 0 ] = @"http://updates.example/download/enterprise/" ;
				row[ 1 ] = true ;
				row[ 2 ] = -1 ;
				row[ 3 ] = 0 ;
				row[ 4 ] = true ;
				row[ 5 ] = -1 ;
				row[ 6 ] = 0 ;
				row[ 7 ] = true ;
				row[ 8 ] = -1 ;
				row[ 9 ] = 10 ;
				row[ 10 ] = Configuration.OWAPluginInstalled ;
			}
			updateInfo.BeginLoadData() ;
			updateInfo.Rows.Add( row ) ;
			updateInfo.EndLoadData() ;
			return updateInfoSet ;
		}

		/// <summary>
		/// Writes columns 0 to 9 of row 0 of the "UpdateSettings" table to the registry, then
		/// reloads the settings and restarts the timers. Expects the layout that GetSettings
		/// produces.
		/// </summary>
		public void SetSettings( System.Data.DataSet newSettings )
		{
			Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( SW_REGISTRY_ROOT, true ) ;
			if( key == null )
			{
				// Creates the missing key, closes it and calls itself once more; on that second
				// pass the writable open succeeds.
				key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey( SW_REGISTRY_ROOT ) ;
				key.Close() ;
				// Call it anyway
				SetSettings( newSettings ) ;
				return ;
			}
			System.Data.DataTable settings = newSettings.Tables[ "UpdateSettings" ] ;
			System.Data.DataRow setting = settings.Rows[ 0 ] ;

			key.SetValue( "UpdateCore", setting[ 1 ] ) ;
			key.SetValue( "UpdateCoreDay", setting[ 2 ] ) ;
			key.SetValue( "UpdateCoreHour", setting[ 3 ] ) ;
			key.SetValue( "UpdateSEM", setting[ 4 ] ) ;
			key.SetValue( "UpdateSEMDay", setting[ 5 ] ) ;
			key.SetValue( "UpdateSEMHour", setting[ 6 ] ) ;
			key.SetValue( "UpdateOWA", setting[ 7 ] ) ;
			key.SetValue( "UpdateOWADay", setting[ 8 ] ) ;
			key.SetValue( "UpdateOWAHour", setting[ 9 ] ) ;
			// An empty URL leaves the stored value unchanged instead of clearing it.
			if( Convert.ToString( setting[ 0 ] ).Length > 0 )
			{
				key.SetValue( "UpdateUrl", setting[ 0 ] ) ;
			}

			key.Flush();
			key.Close();

			// Reloads from the registry just written and rebuilds all timers, so new schedules
			// take effect at once.
			LoadSettings(true) ;
		}

		/// <summary>
		/// Same as Update(OWA, Major, 2057, true): returns immediately and installs in the
		/// background.
		/// </summary>
		public void InstallOWA()
		{
			UpdateDelegate work = new UpdateDelegate( this.Update ) ;
			AsyncHelper.FireAndForget( work, new object[] {UpdateProductTypeEnum.OWA, UpdateTypeEnum.Major, 2057} ) ;
		}

		/// <summary>
		/// Reloads and decrypts the service account from the first credential row. Only if it
		/// validates does it start DoConfigureCOM in the background; otherwise nothing happens and
		/// no error is raised.
		/// </summary>
		public void ConfigureCOM()
		{
			// username, password and domain may were changed - must update DLL
			ISecurity security = EngineBase.Current.Security ;
			DataSet ds = IDataManager.Current.GetUserAccountCredentials() ;
			DataTable dt = ds.Tables[ 0 ] ;
			DataRow row = dt.Rows[ 0 ] ;
			_username = security.AsymmetricDecryptString( row[ 0 ].ToString() ) ;
			_password = security.AsymmetricDecryptString( row[ 1 ].ToString() ) ;
			_domain = security.AsymmetricDecryptString( row[ 2 ].ToString() );
			if (EngineBase.Current.UserDirectory.ValidateCredentials(_username, _password, _domain))
			{
				AsyncHelper.FireAndForget(new NoParamDelegate(DoConfigureCOM), new object[0]);	
			}			
		}

		/// <summary>
		/// Uses whatever settings were last loaded; any existing timers are disposed first.
		/// </summary>
		public void Start()
		{
			this.ResetTimers() ;
		}

		public void Stop()
		{
			if ( _timerCoreUpdater != null )
			{
				this.StopTimer( ref _timerCoreUpdater ) ;
			}
			if ( _timerSEMUpdater != null )
			{
				this.StopTimer( ref _timerSEMUpdater ) ;
			}
			if ( _timerOWAUpdater != null )
			{
				this.StopTimer( ref _timerOWAUpdater ) ;
			}
		}
		
		/// <summary>
		/// Takes the field by ref so the caller's field becomes null after disposal, which the null
		/// checks elsewhere rely on.
		/// </summary>
		protected void StopTimer( ref PellaLor.Enterprise.Tools.TaskTimer timer )
		{
			if ( timer != null )
			{
				timer.Dispose() ;
				timer = null ;
			}
		}


		/// <summary>
		/// Under SyncObject, reads the schedule into the fields. A missing key keeps the current
		/// values. When reset is true, the timers are rebuilt from the values just loaded.
		/// </summary>
		protected void LoadSettings ( bool reset )
		{
			lock ( SyncObject )
			{
				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( SW_REGISTRY_ROOT ) ;
				if( key != null )
				{
					this._bUpdateCore = Convert.ToBoolean( key.GetValue( "UpdateCore", true ) ) ;
					// The enum default goes through Convert.ToInt16 as -1. A stored number outside
					// -1..6 still casts, and ResetTimer then falls back to Weekly.
					this._updateCoreDay = ( UPDATEDAYS )Convert.ToInt16( key.GetValue( "UpdateCoreDay", UPDATEDAYS.EVERY_DAY ) ) ;
					this._updateCoreHour = Convert.ToInt16( key.GetValue( "UpdateCoreHour", 0 ) ) ;

					this._bUpdateSEM = Convert.ToBoolean( key.GetValue( "UpdateSEM", true ) ) ;
					this._updateSEMDay = ( UPDATEDAYS )Convert.ToInt16( key.GetValue( "UpdateSEMDay", UPDATEDAYS.EVERY_DAY ) ) ;
					this._updateSEMHour = Convert.ToInt16( key.GetValue( "UpdateSEMHour", 0 ) ) ;

					this._bUpdateOWA = Convert.ToBoolean( key.GetValue( "UpdateOWA", true ) ) ;
					this._updateOWADay = ( UPDATEDAYS )Convert.ToInt16( key.GetValue( "UpdateOWADay", UPDATEDAYS.EVERY_DAY ) ) ;
					this._updateOWAHour = Convert.ToInt16( key.GetValue( "UpdateOWAHour", 10 ) ) ;
					this._updateUrl = Convert.ToString( key.GetValue( "UpdateUrl", @"http://updates.example/download/enterprise/" ) ) ;

					key.Close() ;
				}
				if ( reset )
				{
					this.ResetTimers() ;
				}
			}
		}

		/// <summary>
		/// Disposes all three timers, then recreates only the enabled ones, so switching a product
		/// off removes its schedule.
		/// </summary>
		protected void ResetTimers()
		{
			this.StopTimer( ref _timerCoreUpdater );
			this.StopTimer( ref _timerSEMUpdater );
			this.StopTimer( ref _timerOWAUpdater );
			
			// reset core updater timer
			if ( _bUpdateCore )
			{
				this.ResetTimer( ref _timerCoreUpdater, _updateCoreDay, _updateCoreHour, _updateCoreMinute, new System.Threading.TimerCallback( CoreUpdaterCallBack ) );
			}

			// reset SEM updater timer
			if ( _bUpdateSEM )
			{
				this.ResetTimer( ref _timerSEMUpdater, _updateSEMDay, _updateSEMHour, _updateSEMMinute, new System.Threading.TimerCallback( SEMUpdaterCallBack ) );
			}

			// reset OWA updater timer
			if ( _bUpdateOWA && Configuration.OWAPluginInstalled == true)
			{
				this.ResetTimer( ref _timerOWAUpdater, _updateOWADay, _updateOWAHour, _updateOWAMinute, new System.Threading.TimerCallback( OWAUpdaterCallBack ));
			}
		}

		/// <summary>
		/// Replaces the timer with a new TaskTimer at the given hour and minute. For example, day 3
		/// gives Wednesday recurrence, and -1 gives Daily.
		/// </summary>
		protected void ResetTimer( ref PellaLor.Enterprise.Tools.TaskTimer timer, UPDATEDAYS updateDay, short updateHour, short updateMinute, System.Threading.TimerCallback handler )
		{
			if ( timer != null )
			{
				StopTimer( ref timer );
			}
			// Weekly applies only when updateDay matches none of the cases below.
			PellaLor.Enterprise.Tools.TaskTimer.TriggerRecurrence recurrence = PellaLor.Enterprise.Tools.TaskTimer.TriggerRecurrence.Weekly;
			switch( updateDay )
			{
				case UPDATEDAYS.EVERY_DAY:
					recurrence = PellaLor.Enterprise.Tools.TaskTimer.TriggerRecurrence.Daily;
					break;
				case UPDATEDAYS.MONDAY:
					recurrence = PellaLor.Enterprise.Tools.TaskTimer.TriggerRecurrence.Monday;
					break;
				case UPDATEDAYS.TUESDAY:
					recurrence = PellaLor.Enterprise.Tools.TaskTimer.TriggerRecurrence.Tuesday;
					break;
				case UPDATEDAYS.WEDNESDAY:
					recurrence = PellaLor.Enterprise.Tools.TaskTimer.TriggerRecurrence.Wednesday;
					break;
				case UPDATEDAYS.THURSDAY:
					recurrence = PellaLor.Enterprise.Tools.TaskTimer.TriggerRecurrence.Thursday;
					break;
				case UPDATEDAYS.FRIDAY:
					recurrence = PellaLor.Enterprise.Tools.TaskTimer.TriggerRecurrence.Friday;
					break;
				case UPDATEDAYS.SATURDAY:
					recurrence = PellaLor.Enterprise.Tools.TaskTimer.TriggerRecurrence.Saturday;
					break;
				case UPDATEDAYS.SUNDAY:
					recurrence = PellaLor.Enterprise.Tools.TaskTimer.TriggerRecurrence.Sunday;
					break;
			}
			timer = new PellaLor.Enterprise.Tools.TaskTimer( recurrence, updateHour, updateMinute, false );
			timer.Handler = handler;
			timer.Start();
		}

		/// <summary>
		/// Runs under SyncObject. Only when OWA integration checks out, it looks for a Major update
		/// flagged AutoUpdate (LCID 2057) and installs it synchronously. The timer is rebuilt
		/// whether or not an update ran.
		/// </summary>
		protected void OWAUpdaterCallBack(object state)
		{
			lock ( SyncObject )
			{
				ActivityLog.LogActivityEvent( ACTIVITY_TYPE.UPDATEHANDLING, STATUS_TYPE.INFORM, "OWA updating timer elabsed" ) ;
				if (EngineBase.Current.CheckOWAIntegration() == true)
				{
					bool bAutoUpdate = false;
					using (FileUpdater updater = new FileUpdater())
					{

						Web.SEMConnect.UpdateResponseInfo[] responses = updater.GetUpdateInfo(2057, Web.SEMConnect.ProductTypeEnum.OWA);
						foreach (Web.SEMConnect.UpdateResponseInfo response in responses)
						{
							if (response.UpdateType == Web.SEMConnect.UpdateTypeEnum.Major && response.AutoUpdate == true)
							{
								bAutoUpdate = true;
								break;
							}
						}
					}
					if (bAutoUpdate == true)
					{
						this.Update(UpdateProductTypeEnum.OWA, UpdateTypeEnum.Major, 2057);
					}
				}
				// The callback replaces its own timer, scheduling the next run from the current
				// settings.
				this.ResetTimer( ref _timerOWAUpdater, _updateOWADay, _updateOWAHour, _updateOWAMinute, new System.Threading.TimerCallback(OWAUpdaterCallBack) ) ;
			}
		}

        /// <summary>
        /// Same flow as the OWA callback for Core (service product SFSE), without the integration
        /// check.
        /// </summary>
        protected void CoreUpdaterCallBack(object state)
		{
			lock ( SyncObject )
			{
				ActivityLog.LogActivityEvent( ACTIVITY_TYPE.UPDATEHANDLING, STATUS_TYPE.INFORM, "Core updating timer elabsed" ) ;
				bool bAutoUpdate = false ;
				using( FileUpdater updater = new FileUpdater() )
				{

					Web.SEMConnect.UpdateResponseInfo[] responses = updater.GetUpdateInfo( 2057, Web.SEMConnect.ProductTypeEnum.SFSE ) ;
					foreach ( Web.SEMConnect.UpdateResponseInfo response in responses )
					{
						if ( response.UpdateType == Web.SEMConnect.UpdateTypeEnum.Major && response.AutoUpdate )
						{
							bAutoUpdate = true ;
							break ;
						}
					}
				}
				if ( bAutoUpdate )
				{
					this.Update( UpdateProductTypeEnum.Core, UpdateTypeEnum.Major, 2057 ) ;
				}
				this.ResetTimer( ref _timerCoreUpdater, _updateCoreDay, _updateCoreHour, _updateCoreMinute, new System.Threading.TimerCallback( CoreUpdaterCallBack ) ) ;
			}
		}

        /// <summary>
        /// Same flow for SEM; Update also revalidates the service account before installing.
        /// </summary>
        protected void SEMUpdaterCallBack(object state)
		{
			lock ( SyncObject )
			{
				ActivityLog.LogActivityEvent( ACTIVITY_TYPE.UPDATEHANDLING, STATUS_TYPE.INFORM, "SEM updating timer elabsed" ) ;
				bool bAutoUpdate = false ;
				using( FileUpdater updater = new FileUpdater() )
				{

					Web.SEMConnect.UpdateResponseInfo[] responses = updater.GetUpdateInfo( 2057, Web.SEMConnect.ProductTypeEnum.SEM ) ;
					foreach ( Web.SEMConnect.UpdateResponseInfo response in responses )
					{
						if ( response.UpdateType == Web.SEMConnect.UpdateTypeEnum.Major && response.AutoUpdate )
						{
							bAutoUpdate = true ;
							break ;
						}
					}
				}
				if ( bAutoUpdate )
				{
					this.Update( UpdateProductTypeEnum.SEM, UpdateTypeEnum.Major, 2057 ) ;
				}
				this.ResetTimer( ref _timerSEMUpdater, _updateSEMDay, _updateSEMHour, _updateSEMMinute, new System.Threading.TimerCallback( SEMUpdaterCallBack ) ) ;
			}
		}

		/// <summary>
		/// Extracts the helper executable, its config file and two DLLs to TEMP, choosing the x64
		/// or x86 resources. If every extraction succeeds, it starts the helper with "/rc" and does
		/// not wait for it to exit.
		/// </summary>
		protected virtual void DoConfigureCOM()
		{
			try
			{
				lock ( SyncObject )
				{
					if ( !_updateInProgress )
					{
						_updateInProgress = true ;
						ActivityLog.LogActivityEvent( ACTIVITY_TYPE.UPDATEHANDLING, STATUS_TYPE.NORMAL, "Configuring COM+ Component" ) ;

						string tmpPath = Environment.GetEnvironmentVariable("TEMP") + '\\';
						string instlPath = Configuration.InstallationPath + '\\';

						string exeName = "\"" + tmpPath + "SEMUpgrade-CF35351B-C70A-4a8c-B8F2-BBB28D46D66C.exe\"";
						string configName = "\"" + tmpPath + "SEMUpgrade-CF35351B-C70A-4a8c-B8F2-BBB28D46D66C.exe.config\"";
						string dllName = "\"" + tmpPath + "SFProcess.dll\"";
						string clusterDllName = "\"" + tmpPath + "Microsoft.COM.Cluster.dll\"";

						bool bExtractOk = false;
						if( Configuration.Is64Bit )
						{
							// The && chain stops at the first failed extraction, leaving
							// bExtractOk false.
							bExtractOk = PellaLor.Enterprise.Resources.ResourceExtractor.ExtractAssemblyResource( "PellaLor.Enterprise.Resources.Update.sfOOPEngine.exe", exeName ) &&
								PellaLor.Enterprise.Resources.ResourceExtractor.ExtractAssemblyResource( "PellaLor.Enterprise.Resources.Update.sfOOPEngine.exe.config", configName ) &&
								PellaLor.Enterprise.Resources.ResourceExtractor.ExtractAssemblyResource( "PellaLor.Enterprise.Resources.Update.x64.SFProcess.dll", dllName ) &&
								PellaLor.Enterprise.Resources.ResourceExtractor.ExtractAssemblyResource( "PellaLor.Enterprise.Resources.Update.x64.Microsoft.COM.Cluster.dll", clusterDllName );
						}
						else
						{
							bExtractOk = PellaLor.Enterprise.Resources.ResourceExtractor.ExtractAssemblyResource( "PellaLor.Enterprise.Resources.Update.sfOOPEngine.exe", exeName ) &&
								PellaLor.Enterprise.Resources.ResourceExtractor.ExtractAssemblyResource( "PellaLor.Enterprise.Resources.Update.sfOOPEngine.exe.config", configName ) &&
								PellaLor.Enterprise.Resources.ResourceExtractor.ExtractAssemblyResource( "PellaLor.Enterprise.Resources.Update.x86.SFProcess.dll", dllName ) &&
								PellaLor.Enterprise.Resources.ResourceExtractor.ExtractAssemblyResource( "PellaLor.Enterprise.Resources.Update.x86.Microsoft.COM.Cluster.dll", clusterDllName );
						}

						if( bExtractOk )
						{
							string arguments = "/rc";
							// With all three credentials set, the arguments add the quoted path of
							// bin\PostInstallation.exe under the installation folder, plus the
							// username, password and domain, each quoted.
							if( _username != null && _password != null && _domain != null )
							{
								arguments += String.Format(" \"{0}\\bin\\PostInstallation.exe\" \"{1}\" \"{2}\" \"{3}\"", instlPath, _username, _password, _domain );
							}

							Process process = new Process();
							process.EnableRaisingEvents = false;
							process.StartInfo.FileName = exeName;
							process.StartInfo.Arguments = arguments;
							process.Start();
							// Releases only this Process object; the started helper keeps running.
							process.Dispose();
						}
						else
						{
							ExceptionManager.Publish( new Exception( "Could not exctract update resource - update aborted" ), EXCEPTION_LOG_LEVEL.ERROR ) ;
							// Only the failure paths clear the flag; after a successful start it
							// stays set.
							_updateInProgress = false ;
						}
					}
				}
			}
			catch ( Exception e )
			{
				ExceptionManager.Publish( e ) ;
				_updateInProgress = false ;
			}
		}

		/// <summary>
		/// Maps a product to its installer file name; for beta builds "Beta" is inserted before
		/// ".exe", so "SEMUpgrade.exe" becomes "SEMUpgradeBeta.exe". Since postfix is empty, the
		/// Replace targets ".exe".
		/// </summary>
		protected virtual string GetUpdateFilename( UpdateProductTypeEnum type, bool beta )
		{
			string urlName = null ;
			string postfix = "" ;

			switch ( type )
			{
				case UpdateProductTypeEnum.Core:
					urlName = "SEMSFSEUpgrade.exe" ;
					break;
				case UpdateProductTypeEnum.SEM:
					urlName = "SEMUpgrade.exe" ;
					break;
				case UpdateProductTypeEnum.OWA:
					urlName = "SEMOWA.exe" ;
					break ;
			}
			if ( beta )
			{
				urlName = urlName.Replace( postfix + ".exe", "Beta" + postfix + ".exe" ) ;
			}
			return urlName ;
		}

		/// <summary>
		/// The guard makes repeated calls harmless; suppressing finalization keeps the finalizer
		/// from running Dispose(false) afterwards.
		/// </summary>
		public void Dispose()
		{
			if( !_disposed )
			{
				Dispose( true );
				GC.SuppressFinalize( this );
			}
		}

		/// <summary>
		/// With disposing true, stops all three timers; from the finalizer it only sets _disposed.
		/// </summary>
		private void Dispose( bool disposing )
		{
			if( disposing )
			{
				// free all managed resources
				if ( _timerCoreUpdater != null )
				{
					this.StopTimer( ref _timerCoreUpdater ) ;
				}
				if ( _timerSEMUpdater != null )
				{
					this.StopTimer( ref _timerSEMUpdater ) ;
				}
				if ( _timerOWAUpdater != null )
				{
					this.StopTimer( ref _timerOWAUpdater ) ;
				}
			}
			_disposed = true ;
		}

		/// <summary>
		/// Matches the three-argument Update, so AsyncHelper can invoke it with a product, type and
		/// LCID object array.
		/// </summary>
		private delegate void UpdateDelegate( UpdateProductTypeEnum updateProductType, UpdateTypeEnum updateType, int languageLCID ) ;
	}
}
