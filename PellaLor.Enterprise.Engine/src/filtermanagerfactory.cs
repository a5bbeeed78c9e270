using PellaLor.Enterprise.Filters;

namespace PellaLor.Enterprise
{
    /// <summary>
    /// Summary description for FilterManagerFactory.
    /// </summary>
    public class FilterManagerFactory
    {
        /// <summary>
        /// The array index must equal the byte value of FilterManagerType: 0 is SPAM, 1 is SMTP.
        /// </summary>
        static private IFilterManager[] _managers;

        static FilterManagerFactory() {
            _managers     = new IFilterManager[2];
            _managers[0]  = new SPAMfilterManager();
            _managers[1]  = new SMTPfilterManager();
        }

        /// <summary>
        /// Private constructor prevents the creation of an instance of the FilterManagerFactory class.
        /// </summary>
        // hide constructor
        private FilterManagerFactory() {
		}

        /// <summary>
        /// static method for geting the FilterManager referenced object. This method is the entry point to
        /// the FilterManager library.
        /// </summary>
        /// <returns></returns>
		static public IFilterManager GetFilterManager(FilterManagerType type) {
			// A type value outside 0..1 throws IndexOutOfRangeException.
			return _managers[(byte) type];
		}

        /// <summary>
        /// Managers stay in the array after disposal, so GetFilterManager still returns them
        /// afterwards.
        /// </summary>
        static public void StaticDispose() {
            foreach (IFilterManager manager in _managers) {
                manager.Dispose();
            }
        }
    }
}
