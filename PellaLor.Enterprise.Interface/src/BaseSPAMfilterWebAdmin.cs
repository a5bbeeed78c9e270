/*
 * A web control base for a filter's admin UI that keeps the filter settings DataSet it is
 * constructed with.
 */
using System.Data;
using System.Web;
using System.Web.UI.WebControls;

namespace PellaLor.Enterprise.Interface
{
	public abstract class BaseSPAMfilterWebAdmin : WebControl
    {
        private DataSet _filterSettings = null;

        /// <summary>
        /// A null argument is replaced by an empty DataSet, so FilterSettings returns a usable
        /// DataSet unless a subclass overrides it.
        /// </summary>
        public BaseSPAMfilterWebAdmin(DataSet filterSettings) {
            _filterSettings = filterSettings;
            if (_filterSettings == null) {
                _filterSettings = new DataSet();
            }
        }

        public virtual DataSet FilterSettings { get { return _filterSettings; } }
    }
}
