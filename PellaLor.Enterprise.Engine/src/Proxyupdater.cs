/*
 * Updater subclass that adds nothing beyond an internal constructor.
 */
namespace PellaLor.Enterprise {
    public class ProxyUpdater : Updater {

        internal ProxyUpdater() {
        }
    }
}
