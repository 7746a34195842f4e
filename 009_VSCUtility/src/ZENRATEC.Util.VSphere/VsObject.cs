/*
 * Shared base for the vSphere wrappers. It holds the VsUtil helper and the managed object
 * reference, and lazily caches the name, datastore list and host list on first read. Equality
 * between wrappers uses only the reference's Value string.
 */
using System.Collections.Generic;

namespace ZENRATEC.Util.VSphere
{
    public abstract class VsObject
    {
        protected VsUtil _vsUtil;
        protected Vim25Api.ManagedObjectReference
             _vimMor;
        protected string _name = null;
        protected List<VsDatastore> _dsList = null;
        protected List<VsHostSystem> _hsList = null;

        public Vim25Api.ManagedObjectReference VimMor
        {
            get { return _vimMor; }
        }

        protected VsObject(VsUtil vsUtil, Vim25Api.ManagedObjectReference vimMor)
        {
            _vsUtil = vsUtil;
            _vimMor = vimMor;
        }

        /// <summary>
        /// Compares Value strings only; the reference's type field is not checked. The argument
        /// must be non-null.
        /// </summary>
        public bool Equals(VsObject vsObject)
        {
            return _vimMor.Value == vsObject.VimMor.Value;
        }

        public bool Equals(Vim25Api.ManagedObjectReference vimMor)
        {
            return _vimMor.Value == vimMor.Value;
        }

        /// <summary>
        /// Reading Name may call GetName the first time.
        /// </summary>
        public bool EqualsEntryName(string entryName)
        {
            return this.Name == entryName;
        }

        public string Name
        {
            get
            {
                if( _name == null ) {
                    _name = _vsUtil.GetName(_vimMor);
                }
                return _name;
            }
        }

        /// <summary>
        /// Fetched once for this object's reference and then reused.
        /// </summary>
        public List<VsDatastore> DatastoreList
        {
            get
            {
                if (_dsList == null)
                {
                    _dsList = _vsUtil.GetDatastoreList(_vimMor);
                }
                return _dsList;
            }
        }

        /// <summary>
        /// Unlike DatastoreList, this call passes nothing from this object, so the result does not
        /// depend on _vimMor.
        /// </summary>
        public List<VsHostSystem> HostSystemList
        {
            get
            {
                if (_hsList == null)
                {
                    _hsList = _vsUtil.GetHostSystemList();
                }
                return _hsList;
            }        
        }
    }
}
