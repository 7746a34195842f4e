/*
 * Provides the V51h utility: the factories return V51h wrappers, and inherited V51v list methods
 * route through them, so every object they build is a V51h type. GetDatastoreList is replaced by a
 * walk over hosts only, dropping the datacenter pass that the V51v version runs first.
 */
namespace ZENRATEC.Util.VSphere.V51h {
  using System.Collections;
  using System.Collections.Generic;

  using Vim25Api;
  using AppUtil;

  // VsUtil (base in VSUtilWplSph.cs)
  // |--VsUtilV51v
  //    |--VsUtilV51h
  internal class VsUtilV51h : V51v.VsUtilV51v {
    public VsUtilV51h(ExtendedAppUtil cb, string uid) : base(cb, uid) {}

    public override VSphere.VsVirtualMachine CreatVirtualMachine(ManagedObjectReference vimMor) {
      return new VsVirtualMachine(this, vimMor);
    }

    public override VSphere.VsDatastore CreateDatastore(ManagedObjectReference vimMor) {
      return new VsDatastore(this, vimMor);
    }

    public override VSphere.VsHostSystem CreateHostSystem(ManagedObjectReference vimMor) {
      return new VsHostSystem(this, vimMor);
    }

    public override VSphere.VsCluster CreateCluster(ManagedObjectReference vimMor) {
      return new VsCluster(this, vimMor);
    }

    public override VSphere.VsDatacenter CreateDatacenter(ManagedObjectReference vimMor) {
      return new VsDatacenter(this, vimMor);
    }

    /// <summary>
    /// Visits each host from GetMorList and merges its DatastoreList into one list. A datastore is
    /// skipped when one already present is Equal as a VsObject, so one shared by three hosts
    /// appears once.
    /// </summary>
    public override List<VSphere.VsDatastore> GetDatastoreList() {
	    List<VSphere.VsDatastore> dsList = new List<VSphere.VsDatastore>();

	    ArrayList morList = GetMorList(null, "HostSystem");
	    foreach (object[] om in morList) {
	      ManagedObjectReference hostMor = om[0] as ManagedObjectReference;
		  // The cast holds only while CreateHostSystem returns a V51h VsHostSystem or a subclass.
		  VsHostSystem host = (VsHostSystem)CreateHostSystem(hostMor);
	      foreach (VSphere.VsDatastore ds in host.DatastoreList) {
		    if (dsList.FindIndex(item => item.Equals((VSphere.VsObject)ds))<0) {
              dsList.Add(ds);
		    }
          }
        }
        return dsList;
    }
  }
}
