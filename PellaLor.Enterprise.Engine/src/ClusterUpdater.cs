/*
 * Runs pending product updates at startup on a cluster node, taking packages from the shared
 * quorum drive. Products are checked in a fixed order: SEM, then Core, then OWA. Each runs only if
 * its package exists, and SEM and Core also need the running version to differ from the one
 * recorded in the installation section. A restart request from SEM or Core skips the later checks.
 */
using System;
using System.IO;


namespace PellaLor.Enterprise {
    /// <summary>
    /// This class handler cluster activenode update.
    /// </summary>
    /// 
    public class ClusterUpdater : Updater {

        internal ClusterUpdater() {
        }

        public override bool DoStartupCheckForUpdate() {
            bool needRestart = false;

            using (Configuration.ConfigurationSection csec = Configuration.GetSection("Software\\PellaLor\\Installation", true, false)) {
                // Check SEM
                if (Configuration.SEMVersion != csec.GetString("SEMVersion", "") && CheckForUpdateFile(UpdateProductTypeEnum.SEM)) {
                    needRestart = RunUpdateFile(UpdateProductTypeEnum.SEM);
                }

                // Check core
                if (!needRestart && Configuration.CoreVersion != csec.GetString("CoreVersion", "") && CheckForUpdateFile(UpdateProductTypeEnum.Core)) {
                    needRestart = RunUpdateFile(UpdateProductTypeEnum.Core);
                }

                // Check OWA
                if (!needRestart && CheckForUpdateFile(UpdateProductTypeEnum.OWA)) {
                    // The OWA result is discarded, so it never changes the return value.
                    RunUpdateFile(UpdateProductTypeEnum.OWA);
                }
            }

            return needRestart;
        }

        #region Private Functions

        /// <summary>
        /// The update package is looked for under PellaLor\data on the cluster quorum drive, so
        /// every node sees the same file.
        /// </summary>
        private string GetUpdateFilePath(UpdateProductTypeEnum type) {
            return Path.Combine(Configuration.ClusterQuorum, @"PellaLor\data\" + GetUpdateFilename(type, false));
        }

        private string GetUpdateTempFilePath(UpdateProductTypeEnum type) {
            // Copies the package to the TEMP folder, overwriting any earlier copy; on any copy
            // failure the quorum path is used directly.
            string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), GetUpdateFilename(type, false));

            try {
                File.Copy(GetUpdateFilePath(type), path, true);
            } catch (Exception) {
                path = GetUpdateFilePath(type);
            }

            return path;
        }

        private bool CheckForUpdateFile(UpdateProductTypeEnum type) {
            return File.Exists(GetUpdateFilePath(type));
        }

        private bool RunUpdateFile(UpdateProductTypeEnum type) {
            bool needRestart = false;
            string filepath = GetUpdateTempFilePath(type);
            // The working directory follows whichever path was chosen, TEMP or quorum.
            string workdir = Path.GetDirectoryName(filepath);

            if (type == UpdateProductTypeEnum.SEM) {
                string domainName, user, password;
                // Only the SEM update receives the service account credentials; the other products
                // pass null for domain, user and password.
                EngineBase.Current.Security.GetUserAccountCredentials(out domainName, out user, out password);
                needRestart = FileUpdater.DoUpdate("/u /cluster /activenode", domainName, user, password, false, workdir, filepath);
            } else if (type == UpdateProductTypeEnum.Core) {
                needRestart = FileUpdater.DoUpdate("/ucore /cluster /activenode /restart", null, null, null, false, workdir, filepath);
            } else {
                // Any type other than SEM or Core takes this branch.
                needRestart = FileUpdater.DoUpdate("/uowa", null, null, null, false, workdir, filepath);
            }

            return needRestart;
        }

        #endregion
    }
}
