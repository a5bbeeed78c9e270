using PellaLor.Enterprise;

namespace PellaLor.Enterprise {
    /// <summary>
    /// Summary description for UpdaterFactory.
    /// </summary>
    public class UpdaterFactory {
        /// <summary>
        /// This instance is created once per process and reused. No lock is taken, so two first
        /// callers racing could each build one.
        /// </summary>
        private static IUpdater _instance = null;

        /// <summary>
        /// Private constructor prevents the creation of an instance of the UpdaterFactory class.
        /// </summary>
        // hide constructor
        private UpdaterFactory() {
		}

        /// <summary>
        /// Static method for getting the Updater implementation.
        /// </summary>
        /// <returns></returns>
        public static IUpdater GetUpdater() {
            // ClusterActive is read only on the first call, so later configuration changes do not
            // swap the updater.
            if (_instance == null) {
                // check if this node is part of a cluster.
                if (Configuration.ClusterActive) {
                    _instance = new ClusterUpdater();
                } else {
                    _instance = new Updater();
                }
            }

			return _instance;
        }
    }
}
