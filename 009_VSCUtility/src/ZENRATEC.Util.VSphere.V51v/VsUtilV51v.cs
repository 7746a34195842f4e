/*
 * Base versioned utility: factory methods wrap managed object references in V51v classes, and the
 * list methods read the inventory through GetMorList and property reads, then build wrappers only
 * through those factories. Subclasses override just the factories to change every wrapper returned
 * here. An override must therefore return a V51v class or a subclass, or the casts below throw
 * InvalidCastException.
 */
namespace ZENRATEC.Util.VSphere.V51v {
  using System.Collections;
  using System.Collections.Generic;

  using Vim25Api;
  using AppUtil;

  // VsUtil (base in VSUtilWplSph.cs)
  // |--VsUtilV51v
  internal class VsUtilV51v : VsUtil {
    public VsUtilV51v(ExtendedAppUtil cb, string uid) : base(cb, uid) {}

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
    /// Dispatches on the managed object's type name. Any other type, VirtualMachine included,
    /// yields null.
    /// </summary>
    public override VSphere.VsObject CreateVsObject(ManagedObjectReference vimMor) {
      switch (vimMor.type) {
      case "Datastore":
        return CreateDatastore(vimMor);
      case "HostSystem":
        return CreateHostSystem(vimMor);
      case "ClusterComputeResource":
        return CreateCluster(vimMor);
      case "Datacenter":
        return CreateDatacenter(vimMor);
      default:
        break;
      }
      return null;
    }

    public override List<VSphere.VsHostSystem> GetHostSystemList() {
      List<VSphere.VsHostSystem> hostList = new List<VSphere.VsHostSystem>();
      // Each GetMorList entry is an object array whose first element is the reference.
      ArrayList morList = GetMorList(null, "HostSystem");
      foreach (object[] om in morList) {
        ManagedObjectReference hostMor = om[0] as ManagedObjectReference;
        VsHostSystem host = (VsHostSystem)CreateHostSystem(hostMor);
        hostList.Add(host);
      }
      return hostList;
    }

    /// <summary>
    /// Collects datastores in two passes, first through every datacenter and then through every
    /// host, so those found through a datacenter come first. A datastore already in the list under
    /// VsObject Equals is skipped, and since each check scans the list, the cost grows with the
    /// square of the count.
    /// </summary>
    public override List<VSphere.VsDatastore> GetDatastoreList() {
      List<VSphere.VsDatastore> dsList = new List<VSphere.VsDatastore>();
      {
        ArrayList morList = GetMorList(null, "Datacenter");
        foreach (object[] om in morList) {
          ManagedObjectReference dsMor = om[0] as ManagedObjectReference;
          VsDatacenter dc = (VsDatacenter)CreateDatacenter(dsMor);
          foreach (VSphere.VsDatastore ds in dc.DatastoreList) {
            if (dsList.FindIndex(item => item.Equals((VSphere.VsObject)ds))<0) {
              dsList.Add(ds);
            }
          }
        }
      }

      {
        ArrayList morList = GetMorList(null, "HostSystem");
        foreach (object[] om in morList) {
          ManagedObjectReference hostMor = om[0] as ManagedObjectReference;
          VsHostSystem host = (VsHostSystem)CreateHostSystem(hostMor);
          foreach (VSphere.VsDatastore ds in host.DatastoreList) {
            if (dsList.FindIndex(item => item.Equals((VSphere.VsObject)ds))<0) {
              dsList.Add(ds);
            }
          }
        }
      }
      return dsList;
    }

    /// <summary>
    /// Returns wrappers for the references in the object's datastore property, in that order,
    /// without removing repeats.
    /// </summary>
    public override List<VSphere.VsDatastore> GetDatastoreList(ManagedObjectReference vimMor) {
      List<VSphere.VsDatastore> dsList = new List<VSphere.VsDatastore>();

      ManagedObjectReference[] mors = (ManagedObjectReference[])GetDynamicProperty(vimMor, "datastore");
      foreach (ManagedObjectReference dsMor in mors) {
        VsDatastore ds = (VsDatastore)CreateDatastore(dsMor);
        dsList.Add(ds);
      }
      return dsList;
    }

    public override List<VSphere.VsHostSystem> GetHostSystemList(ManagedObjectReference vimMor) {
      List<VSphere.VsHostSystem> hostList = new List<VSphere.VsHostSystem>();

      // vimMor must have a host property holding an array of references, or this cast fails.
      ManagedObjectReference[] mors = (ManagedObjectReference[])GetDynamicProperty(vimMor, "host");
      foreach (ManagedObjectReference hostMor in mors) {
        VsHostSystem host = (VsHostSystem)CreateHostSystem(hostMor);
        hostList.Add(host);
      }
      return hostList;
    }

    /// <summary>
    /// Looks only at the direct children of the datacenter's host folder that are
    /// ClusterComputeResource or ComputeResource, so hosts under nested folders are left out. Hosts
    /// are returned in the order they are read.
    /// </summary>
    public override List<VSphere.VsHostSystem> GetDCHostSystemList(ManagedObjectReference vimMor) {
      List<VSphere.VsHostSystem> hostList = new List<VSphere.VsHostSystem>();

      ManagedObjectReference child = GetMorProperty(vimMor, "hostFolder");
      DynamicProperty[] childEntityDP = GetDynamicPropertyArray(child, "childEntity");
      // Uses the first returned property, which holds the childEntity array.
      foreach (ManagedObjectReference mor in (childEntityDP[0].val as ManagedObjectReference[])) {
        if (mor.type != "ClusterComputeResource" && mor.type != "ComputeResource") {
          continue;
        }

        DynamicProperty[] hostDP = GetDynamicPropertyArray(mor, "host");
        ManagedObjectReference [] hosts = (ManagedObjectReference[])hostDP[0].val;
        foreach (ManagedObjectReference hostMor in hosts) {
          VsHostSystem host = (VsHostSystem)CreateHostSystem(hostMor);
          hostList.Add(host);
        }
      }
      return hostList;
    }

    public override string GetName(ManagedObjectReference vimMor) {
      return (string)GetDynamicProperty(vimMor, "name");
    }
  }
}
