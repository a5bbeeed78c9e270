/*
 * Downloads an update package into the TEMP folder, checks its MD5 against the value in the update
 * info, and launches an embedded upgrader executable against it. DownloadUpdateFile must run first
 * on an instance: it stores the downloaded path in _filename, which the instance DoUpdate
 * overloads pass as both working folder and update file to the static DoUpdate. The static
 * DoUpdate extracts the upgrader and its helper libraries from assembly resources beside the
 * package and builds the upgrader's command line, optionally with encrypted account details. It
 * then either returns at once or waits for the upgrader and handles a core update. Dispose deletes
 * the package unless an asynchronous update was started on it.
 */
using System;
using System.Web;
using System.Web.Mail;
using System.Net;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Resources;
using PellaLor.Enterprise;
using PellaLor.Enterprise.Configuration;
using PellaLor.Enterprise.Core;
using PellaLor.Enterprise.Tools;
using PellaLor.Enterprise.Tools.Security;
using PellaLor.Enterprise.Tools.Network;
using PellaLor.Enterprise.Tools.IO;
using PellaLor.Enterprise.Diagnostics;
using PellaLor.Enterprise.Collections;
using PellaLor.Enterprise.Configuration.Service;
using PellaLor.Enterprise.Web.SEMConnect;
using PellaLor.Enterprise.Resources;

namespace PellaLor.Enterprise
{
	/// <summary>
	/// Each instance tracks one downloaded package in _filename, and Dispose uses _doingUpdate to
	/// decide whether that file may be removed.
	/// </summary>
	public class FileUpdater : IDisposable
    {
        // Fields
        protected const string SW_REGISTRY_ROOT = "Software\\PellaLor\\Enterprise\\Settings\\Update";
        /// <summary>
        /// Full path of the downloaded package, set by DownloadUpdateFile; while it is still null,
        /// the instance DoUpdate overloads find no file and Dispose deletes nothing.
        /// </summary>
        private string _filename = null;
        private AutoResetEvent _cancelEvent = null;
        /// <summary>
        /// Stays true only after an asynchronous update was launched successfully, because the
        /// upgrader may still be reading _filename; Dispose then leaves the file in place.
        /// </summary>
        private bool _doingUpdate = false;

        // Constructors
        internal FileUpdater ()
        {
        }

        // Public Methods

        internal UpdateResponseInfo[] GetUpdateInfo(int languageLCID, ProductTypeEnum productType)
        {
            // Delegates to License.Current; this class adds nothing to the returned array.
            return License.Current.GetUpdateInfo(languageLCID, productType);
        }


        /// <summary>
        /// Returns true only when the file was downloaded within ten attempts and its MD5 matches
        /// updateInfo.MD5. Any exception, including a rejected file name, is logged and yields
        /// false. On success while a cluster is active, the file is also copied to the quorum
        /// drive.
        /// </summary>
        internal bool DownloadUpdateFile (UpdateResponseInfo updateInfo)
        {
            // initialize return code to FALSE
            bool bRet = false;

            try
            {
                WebProxy proxy = Configuration.GetProxy();

                using (FileDownloader downloader = new FileDownloader())
                {
                    // download the file
                    bool downloaded = false;
                    int tries = 10;

                    // The update's file name goes through CombineWithinFolder so the package
                    // cannot land outside TEMP; an unset TEMP variable makes Path.Combine throw,
                    // which the catch below logs.
                    _filename = CombineWithinFolder(
                        Environment.GetEnvironmentVariable("TEMP"),
                        updateInfo.Filename
                    );

                    // Removes any leftover file of the same name so a stale copy from an earlier
                    // run is not left behind.
                    FileUtilities.DeleteFile(_filename);

                    // Retry loop: tries starts at 10 and each failure decrements it, so the tenth
                    // failure reaches 0 and breaks. That gives at most ten attempts with nine
                    // one-second pauses between them.
                    while (!downloaded)
                    {
                        if (proxy == null)
                        {
                            downloaded = downloader.Download(
                                updateInfo.DownloadUrl,
                                _filename,
                                _cancelEvent
							);
                        }
                        else
                        {
                            downloaded = downloader.Download(
                                updateInfo.DownloadUrl,
                                _filename,
                                proxy,
                                _cancelEvent
							);
                        }

                        if (!downloaded)
                        {
                            // Each failed attempt that carries an error text is logged separately,
                            // so one failing download can produce up to ten log entries.
                            if (downloader.ErrorMessage != null)
                            {
                                ExceptionManager.Publish(
                                    new Exception(downloader.ErrorMessage),
                                    EXCEPTION_LOG_LEVEL.ERROR
                                );
                            }

                            if (--tries == 0)
                            {
                                // give up
                                break;
                            }

                            Thread.Sleep(1000);
                        }

                    }

                    if (downloaded)
                    {
                        // On a mismatch, the message below computes the hash once more to show the
                        // actual value beside the expected one.
                        bRet = VerifyDownload(_filename, updateInfo.MD5);

                        if (!bRet)
                        {
                            ExceptionManager.Publish(
                                new Exception(
                                    "Could not verify MD5 checksum: " +
                                    GetMD5Hash(_filename) + "!=" +
                                    updateInfo.MD5
                                ),
                                EXCEPTION_LOG_LEVEL.ERROR
                            );
                        }
                        else if (Configuration.ClusterActive)
                        {
                            // also copy the file to the quorum drive
                            string quorumFilename = CombineWithinFolder(
                                Path.Combine(Configuration.ClusterQuorum, "PellaLor\\data"),
                                updateInfo.Filename
                            );
                            // The quorum copy uses the same folder-containment check and
                            // overwrites an existing file; if it throws, the method logs and
                            // returns false even though the local download verified.
                            File.Copy(_filename, quorumFilename, true);
                        }
                    }
                    else
                    {
                        bRet = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.Publish(ex, EXCEPTION_LOG_LEVEL.ERROR);
                bRet = false;
            }

            return bRet;
        }

		/// <summary>
		/// Returns Path.Combine(baseDir, name) only if the normalized result lies strictly inside
		/// baseDir, and throws IOException otherwise. For example, baseDir C:\Temp with name
		/// ..\x.exe normalizes to C:\x.exe, which lacks the prefix C:\Temp\ and is rejected; a
		/// rooted name such as D:\x.exe is rejected the same way. The prefix test ignores case.
		/// </summary>
		private static string CombineWithinFolder (string baseDir, string name)
		{
			string combined = Path.Combine(baseDir, name);
			// An empty base means the current directory, since Path.GetFullPath rejects an empty
			// string.
			string basePath = Path.GetFullPath(baseDir.Length == 0 ? "." : baseDir);
			string fullPath = Path.GetFullPath(Path.Combine(basePath, name));
			// Appending the separator keeps a sibling folder such as C:\TempOther from matching
			// the prefix of C:\Temp.
			string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString())
				? basePath
				: basePath + Path.DirectorySeparatorChar;

			if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
			{
				throw new IOException("Invalid update file name: " + name);
			}

			// The unnormalized combination is returned rather than fullPath; after the check both
			// name the same file.
			return combined;
		}

		/// <summary>
		/// Compares case-insensitively, so an expected hash written in lowercase still matches the
		/// uppercase hex produced by GetMD5Hash.
		/// </summary>
		private bool VerifyDownload (string filename, string md5)
		{
			// verify the md5 checksum
			return string.Compare(
                md5, 
                GetMD5Hash(filename), 
                true, 
                System.Globalization.CultureInfo.CurrentCulture
            ) == 0;
		}

		/// <summary>
		/// Returns the MD5 of the file as 32 uppercase hex digits, with BitConverter's dashes
		/// removed; a missing file or any read error yields an empty string instead of an
		/// exception.
		/// </summary>
		private string GetMD5Hash (string filename)
		{
			string hash_value = "";

			FileStream fs  = null;

			try
			{
				if (File.Exists(filename))
				{
					// FileShare.Read lets other readers open the file while it is being hashed.
					fs = new FileStream(filename, FileMode.Open, FileAccess.Read,FileShare.Read);

					MD5 md5  = new MD5CryptoServiceProvider ();
					byte[] hash = md5.ComputeHash (fs);
					hash_value = BitConverter.ToString (hash).Replace ("-", "");
				}
			}
			catch
			{
				hash_value = "";
			}
			finally
			{
				if ( fs != null)
				{
					fs.Close();
					fs = null;
				}
			}

			return hash_value;
		}


        /// <summary>
        /// Runs the update using default command-line arguments
        /// </summary>
        public bool DoUpdate(bool async)
        {
            return DoUpdate(
                "/u",       // pass default update arguments
                async
            );
        }


        /// <summary>
        /// Runs the update using specified command-line arguments
        /// </summary>
        public bool DoUpdate(string updateArgs, bool async)
        {
            return DoUpdate(
                updateArgs,
                null,
                null,
                null,
                async
            );
        }


        /// <summary>
        /// Runs the update using default command-line arguments and
        /// using specified account
        /// </summary>
        public bool DoUpdate(string username, string password, string domain, bool async)
        {
            return DoUpdate(
                "/u",       // pass default update arguments
                username,
                password,
                domain,
                async
            );
        }


        /// <summary>
        /// Runs the update using specified command-line arguments and
        /// using specified account
        /// </summary>
        public bool DoUpdate(string updateArgs, string username, string password, string domain, bool async)
        {
            _doingUpdate = true;

            // Uses the package's own folder as working folder, so the upgrader and helper files
            // are extracted beside it in TEMP. If DownloadUpdateFile has not set _filename, both
            // paths are null, and the static method logs a missing file and returns false.
            bool ret = DoUpdate(
                updateArgs,
                username,
                password,
                domain,
                async,
                Path.GetDirectoryName(_filename),
                _filename
            );

            // Example: a synchronous run that returns true leaves this false because the upgrader
            // has already exited, so Dispose may delete the package; an asynchronous success
            // leaves it true.
            _doingUpdate = ret ? async : false;

            return ret;
        }


        /// <summary>
        /// Returns true once the upgrader process has been started and, when async is false, has
        /// exited and any core update handling has run. It returns false if the package is missing,
        /// extraction fails or anything throws, and logs each of these cases at FATAL level.
        /// </summary>
        internal static bool DoUpdate(
            string updateArgs,
            string username,
            string password,
            string domain,
            bool async,
            string workDir,
            string filepath)
        {
            bool retval = false;

            if (File.Exists(filepath))
            {
                try
                {
                    // extract the SEMupgrade.exe file

                    string semupgradePath = 
                        "\"" + Path.Combine(workDir, "SEMUpgrade-CF35351B-C70A-4a8c-B8F2-BBB28D46D66C.exe") + "\"";

                    string semupgradeConfigPath =
                        "\"" + Path.Combine(workDir, "SEMUpgrade-CF35351B-C70A-4a8c-B8F2-BBB28D46D66C.exe.config") + "\"";

                    string sfProcessPath =
                        "\"" + Path.Combine(workDir, "SFProcess.dll") + "\"";

                    string mscomClusterPath =
                        "\"" + Path.Combine(workDir, "Microsoft.COM.Cluster.dll") + "\"";

                    // The four target paths are wrapped in quotes so the command line survives
                    // spaces in workDir, and they are handed to ResourceExtractor in that quoted
                    // form as well.
                    bool extracted = false;

                    // Only the two helper libraries differ by platform; the upgrader executable
                    // and its config come from the same resources either way. The && chain stops
                    // at the first resource that fails to extract, leaving extracted false.
                    if (Configuration.Is64Bit)
                    {
                        extracted =
                            ResourceExtractor.ExtractAssemblyResource(
                                "PellaLor.Enterprise.Resources.Update.sfOOPEngine.exe",
                                semupgradePath) &&

                            ResourceExtractor.ExtractAssemblyResource(
                                "PellaLor.Enterprise.Resources.Update.sfOOPEngine.exe.config",
                                semupgradeConfigPath) &&

                            ResourceExtractor.ExtractAssemblyResource(
                                "PellaLor.Enterprise.Resources.Update.x64.SFProcess.dll",
                                sfProcessPath) &&

                            ResourceExtractor.ExtractAssemblyResource(
                                "PellaLor.Enterprise.Resources.Update.x64.Microsoft.COM.Cluster.dll",
                                mscomClusterPath);
                    }
                    else
                    {
                        extracted =
                            ResourceExtractor.ExtractAssemblyResource(
                                "PellaLor.Enterprise.Resources.Update.sfOOPEngine.exe",
                                semupgradePath) &&

                            ResourceExtractor.ExtractAssemblyResource(
                                "PellaLor.Enterprise.Resources.Update.sfOOPEngine.exe.config",
                                semupgradeConfigPath) &&

                            ResourceExtractor.ExtractAssemblyResource(
                                "PellaLor.Enterprise.Resources.Update.x86.SFProcess.dll",
                                sfProcessPath) &&

                            ResourceExtractor.ExtractAssemblyResource(
                                "PellaLor.Enterprise.Resources.Update.x86.Microsoft.COM.Cluster.dll",
                                mscomClusterPath);
                    }

                    // With updateArgs "/u" and filepath C:\Temp\p.exe, the arguments start as /u
                    // /updatefile="C:\Temp\p.exe"; a null updateArgs leaves only the /updatefile
                    // part.
                    if (extracted)
                    {
                        // build the upgrade arguments
                        string args =
                            (updateArgs == null ? "" : updateArgs + " ") +
                            "/updatefile=\"" + filepath + "\"";

                        // Account details are added only when all three values are non-null. Each
                        // one is encrypted with the same salt from GenerateSalt(8), and the salt
                        // itself is passed hex-encoded as /salt.
                        if (username != null && password != null && domain != null)
                        {
                            string salt = Cryptography.GenerateSalt(8);
                            username = Cryptography.SymmetricEncryptStringSF(username, salt);
                            password = Cryptography.SymmetricEncryptStringSF(password, salt);
                            domain = Cryptography.SymmetricEncryptStringSF(domain, salt);
                            salt = CommonFunc.ConvertStringToHexString(salt);

                            // args already holds /updatefile at this point, so the leading
                            // separator is always a single space.
                            args +=
                                string.Format(
                                    "{0}/username={1} /password={2} /domain={3} /salt={4}",
                                    args.Length == 0 ? "" : " ",
                                    username,
                                    password,
                                    domain,
                                    salt
                                );
                        }

                        Process proc = new Process();

                        proc.EnableRaisingEvents = false;
                        proc.StartInfo.FileName = semupgradePath;
                        proc.StartInfo.Arguments = args;
                        proc.Start();

                        // did this synchronously, otherwise we need another 
                        // thread that waits for synchronous processes
                        if (!async)
                        {
                            // Checks HasExited every two seconds, starting after the first pause,
                            // so a synchronous call takes at least two seconds and returns within
                            // about two seconds of the upgrader exiting.
                            do
                            {
                                // pause at 2 seconds intervals...
                                Thread.Sleep(2000);
                            }
                            while (!proc.HasExited);

                            // After a synchronous run with /ucore, the handle cache is locked and
                            // cleared before the core is replaced from sfse_dll.tmp in the
                            // assembly folder, then unlocked. The outcome goes to the activity
                            // log, and the temporary file is deleted whether the update succeeded
                            // or failed.
                            if (updateArgs != null && updateArgs.IndexOf("/ucore") != -1)
                            {
                                // lock cache
                                EngineBase.Current.MessageInfoCache.LockHandleCache();
                                EngineBase.Current.MessageInfoCache.ClearHandleCache();

                                // update the core if needed
                                using (EngineCore core = EngineCore.Current)
								{
                                    string coreTmpFile = Path.Combine(
                                        Configuration.AssemblyPath,
                                        "sfse_dll.tmp"
                                    );

									if (core.Update(coreTmpFile))
									{
										ActivityLog.LogActivityEvent(
											ACTIVITY_TYPE.UPDATES_AUTOMATIC,
											STATUS_TYPE.SUCCESS,
											"Core updated successfully"
                                        );
									}
									else
									{
										ActivityLog.LogActivityEvent(
											ACTIVITY_TYPE.UPDATES_AUTOMATIC,
											STATUS_TYPE.FAILURE,
											"Core update failed"
                                        );
									}

									// delete the update file
									FileUtilities.DeleteFile(coreTmpFile);
								}

								// unlock cache
								EngineBase.Current.MessageInfoCache.UnlockHandleCache();


                                // Checked only inside the /ucore branch, so /restart on its own
                                // never restarts the service; updateArgs is known to be non-null
                                // here from the test above.
                                if (updateArgs.IndexOf("/restart") != -1)
								{
									// the DLL has been updated, we need a restart
									// so that all threads are using the new version...
									// restart the service
									EngineBase.Current.RestartService();
								}
                            }
                        }
                        // Disposing releases only the Process object; in async mode the upgrader
                        // keeps running.
                        proc.Dispose();

                        retval = true;
                    }
                    else
                    {
                        ExceptionManager.Publish(
                            new Exception("Could not extract update resource - update aborted"),
                            EXCEPTION_LOG_LEVEL.FATAL
                        );
                    }
                }
                catch (Exception exc)
                {
                    ExceptionManager.Publish(
                        exc,
                        EXCEPTION_LOG_LEVEL.FATAL
                    );
                    retval = false;
                }
            }
            else
            {
                ExceptionManager.Publish(
                    new Exception(string.Format("Could not locate {0} - update aborted", filepath)),
                    EXCEPTION_LOG_LEVEL.FATAL
                );
            }

            return retval;
        }


        // IDisposable
        public void Dispose()
        {
            // Deletes the package unless an asynchronous update launched from it may still be
            // running; nothing is deleted if no download took place.
            if (_filename != null && !_doingUpdate)
            {
                FileUtilities.DeleteFile(_filename);
            }
        }
    }
}
