/*
 * Wraps a virtual machine for power, unregister and snapshot operations. Runtime state is cached
 * after the subclass's GetRuntime fills _runtime and _hostSystem, and the power-off wait clears
 * that cache on each poll to force fresh reads. Power and snapshot actions start a vSphere task
 * and block on VsUtil's wait helpers. Unregister(bool) chains a graceful shutdown, an optional
 * forced power-off and unregistration. Snapshot lookups read the "snapshot" property and walk its
 * tree depth first through _LoopSnapshots.
 */
using System;
using System.Threading;

namespace ZENRATEC.Util.VSphere
{
    public abstract class VsVirtualMachine: VsObject
    {
        /// <summary>
        /// Both fields are filled by GetRuntime. HostSystem tests only _runtime, so GetRuntime must
        /// also set _hostSystem.
        /// </summary>
        protected Vim25Api.VirtualMachineRuntimeInfo _runtime = null;
        protected VsHostSystem _hostSystem = null;

        protected VsVirtualMachine(VsUtil vsUtil, Vim25Api.ManagedObjectReference vimMor)
            : base(vsUtil, vimMor)
        {
        }

        public abstract bool GetRuntime();

        /// <summary>
        /// The runtime getters share one cached value, and only WaitPowerOff clears it.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (_runtime == null)
                {
                    this.GetRuntime();
                }
                return _runtime.connectionState == Vim25Api.VirtualMachineConnectionState.connected;
            }
        }

        public Vim25Api.VirtualMachinePowerState PowerState
        {
            get
            {
                if (_runtime == null)
                {
                    this.GetRuntime();
                }
                return _runtime.powerState;
            }
        }

        public bool IsPowerOn
        {
            get
            {
                if (_runtime == null)
                {
                    this.GetRuntime();
                }
                return _runtime.powerState == Vim25Api.VirtualMachinePowerState.poweredOn;
            }
        }

        public VsHostSystem HostSystem
        {
            get
            {
                if (_runtime == null)
                {
                    this.GetRuntime();
                }
                return _hostSystem;
            }
        }



        /// <summary>
        /// Polls until the VM is no longer powered on or the timeout passes. 30 seconds become 30 ×
        /// 10,000,000 = 300,000,000 ticks, about 60 polls at 500 ms each. Clearing _runtime on each
        /// pass makes the next IsPowerOn fetch again, and DoEvents keeps processing Windows Forms
        /// messages during the wait. Exceptions are only printed, and the result comes from a final
        /// IsPowerOn read.
        /// </summary>
        public bool WaitPowerOff(long timeoutInSecond = 30)
        {
            try
            {
                long timeout = timeoutInSecond * TimeSpan.TicksPerSecond;
                long start = DateTime.Now.Ticks;
                while (this.IsPowerOn && DateTime.Now.Ticks - start < timeout)
                {
                    this._runtime = null;
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(500);
                } 
            }
            catch (Exception Ex) 
            {
                Console.WriteLine(Ex.StackTrace);
            }

            return !this.IsPowerOn;
            
       
        }

        /// <summary>
        /// Hard power-off: waits for the task and, only if it succeeded, waits for the powered-off
        /// state.
        /// </summary>
        public bool PowerOff()
        {
            Vim25Api.ManagedObjectReference taskMor = this._vsUtil.VimSvc.PowerOffVM_Task(this.VimMor);
            return this._vsUtil.WaitTask(taskMor) && this.WaitPowerOff();
        }

        /// <summary>
        /// Requests a guest shutdown, which starts no task here, then polls for up to the default
        /// 30 seconds.
        /// </summary>
        public bool Shutdown()
        {
            this._vsUtil.VimSvc.ShutdownGuest(this.VimMor);
            return this.WaitPowerOff();
        }

        /// <summary>
        /// Unregisters without any power check.
        /// </summary>
        public void Unregister()
        {
            this._vsUtil.VimSvc.UnregisterVM(this.VimMor);
        }

        /// <summary>
        /// A powered-on VM is first shut down gracefully, and an exception counts as failure. On
        /// failure the method returns false unless isForcePowerOff is set; in that case a hard
        /// power-off must succeed before unregistering. A VM that is not powered on is unregistered
        /// directly. Any other exception yields false.
        /// </summary>
        public bool Unregister(bool isForcePowerOff)
        {
            try
            {
                if (this.IsPowerOn)
                {
                    bool isPowerOffSuccess;
                    try
                    {
                        isPowerOffSuccess = this.Shutdown();
                    }
                    catch
                    {
                        isPowerOffSuccess = false;
                    }

                    if (!isPowerOffSuccess)
                    {
                        if (!isForcePowerOff)
                        {
                            return false;
                        }

                        if (!this.PowerOff())
                        {
                            return false;
                        }
                    }
                }
                this.Unregister();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Callback applied to every node of a snapshot tree.
        /// </summary>
        public delegate void VmSnapLooper(Vim25Api.VirtualMachineSnapshotTree vmSnapTree);
        /// <summary>
        /// Pre-order depth-first walk: each node goes to the callback before its children, and a
        /// null child array ends that branch.
        /// </summary>
        protected void _LoopSnapshots(Vim25Api.VirtualMachineSnapshotTree[] snapshotTrees, VmSnapLooper vmSnapLooper)
        {
            if (snapshotTrees == null)
            {
                return;
            }
            foreach (Vim25Api.VirtualMachineSnapshotTree vmSnapTree in snapshotTrees)
            {
                vmSnapLooper(vmSnapTree);
                this._LoopSnapshots(vmSnapTree.childSnapshotList, vmSnapLooper);
            }
        }

        /// <summary>
        /// Lists every snapshot reference in tree order. A VM with no snapshot info gives an empty
        /// list.
        /// </summary>
        public System.Collections.Generic.List<Vim25Api.ManagedObjectReference> GetAllSnapshots()
        {
            System.Collections.Generic.List<Vim25Api.ManagedObjectReference> allSnapshots = new System.Collections.Generic.List<Vim25Api.ManagedObjectReference>();
            Vim25Api.VirtualMachineSnapshotInfo snapshotInfo = (Vim25Api.VirtualMachineSnapshotInfo)this._vsUtil.GetDynamicProperty(this.VimMor, "snapshot");
            if (snapshotInfo == null)
            {
                return allSnapshots; // empty
            }

            this._LoopSnapshots(snapshotInfo.rootSnapshotList, delegate(Vim25Api.VirtualMachineSnapshotTree vmSnapTree)
            {
                allSnapshots.Add(vmSnapTree.snapshot);
            });

            return allSnapshots;
        }

        /// <summary>
        /// Collects snapshots whose name equals snapshotName exactly, case-sensitive. Returns null
        /// when the VM has no snapshot info, but an empty list when none match.
        /// </summary>
        public System.Collections.Generic.List<Vim25Api.ManagedObjectReference> GetSnapshots(string snapshotName)
        {
            System.Collections.Generic.List<Vim25Api.ManagedObjectReference> allSnapshots = new System.Collections.Generic.List<Vim25Api.ManagedObjectReference>();
            Vim25Api.VirtualMachineSnapshotInfo snapshotInfo = (Vim25Api.VirtualMachineSnapshotInfo)this._vsUtil.GetDynamicProperty(this.VimMor, "snapshot");
            if (snapshotInfo == null)
            {
                return null; // empty
            }

            this._LoopSnapshots(snapshotInfo.rootSnapshotList, delegate(Vim25Api.VirtualMachineSnapshotTree vmSnapTree)
            {
                if (vmSnapTree.name.Equals(snapshotName))
                {
                    allSnapshots.Add(vmSnapTree.snapshot);
                }
            });

            return allSnapshots;
        }

        /// <summary>
        /// Keeps the named snapshot with the greatest createTime; the strict comparison keeps the
        /// first one visited on ties. For example, two "base" snapshots at 10:00 and 11:00 give the
        /// 11:00 one. Returns null if none matches.
        /// </summary>
        public Vim25Api.ManagedObjectReference GetLatestSnapshot(string snapshotName)
        {
            Vim25Api.VirtualMachineSnapshotInfo snapshotInfo = (Vim25Api.VirtualMachineSnapshotInfo)this._vsUtil.GetDynamicProperty(this.VimMor, "snapshot");
            if (snapshotInfo == null)
            {
                return null; // empty
            }

            DateTime theLatestTime = DateTime.MinValue;
            Vim25Api.ManagedObjectReference snapshotMor = null;
            this._LoopSnapshots(snapshotInfo.rootSnapshotList, delegate(Vim25Api.VirtualMachineSnapshotTree vmSnapTree)
            {
                if (vmSnapTree.name.Equals(snapshotName) && theLatestTime.CompareTo(vmSnapTree.createTime) < 0)
                {
                    theLatestTime = vmSnapTree.createTime;
                    snapshotMor = vmSnapTree.snapshot;
                }
            });

            return snapshotMor;
        }

        /// <summary>
        /// Blocks until the task ends and returns its result cast to a snapshot reference.
        /// </summary>
        public Vim25Api.ManagedObjectReference CreateSnapshot(string snapshotName, string description, bool memory, bool quiesce)
        {
            Vim25Api.ManagedObjectReference taskMor = this._vsUtil.VimSvc.CreateSnapshot_Task(this.VimMor, snapshotName, description, memory, quiesce);
            return (Vim25Api.ManagedObjectReference)this._vsUtil.WaitForTaskDoneWithReturnObject(taskMor);
        }

        /// <summary>
        /// Removes matches one task at a time and stops at the first failure, leaving earlier
        /// removals in place. Having no snapshot info counts as success.
        /// </summary>
        public bool RemoveSnapshots(string snapshotName)
        {
            System.Collections.Generic.List<Vim25Api.ManagedObjectReference> allSnapshots = this.GetSnapshots(snapshotName);
            if (allSnapshots != null)
            {
                foreach (Vim25Api.ManagedObjectReference snapshotMor in allSnapshots)
                {
                    bool isSuccessRemoved = this.RemoveSnapshot(snapshotMor);
                    if (!isSuccessRemoved)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Waits for the removal task and returns whether it succeeded.
        /// </summary>
        public bool RemoveSnapshot(Vim25Api.ManagedObjectReference snapshotMor)
        {
            Vim25Api.ManagedObjectReference taskMor = this._vsUtil.VimSvc.RemoveSnapshot_Task(snapshotMor, false, false, false);
            return this._vsUtil.WaitForTaskDone(taskMor);
        }

        /// <summary>
        /// Reverts to the newest snapshot with this name. If none matches, null is passed to the
        /// overload below.
        /// </summary>
        public bool RevertToSnapshot(string snapshotName, bool suppressPowerOn)
        {
            Vim25Api.ManagedObjectReference snapshotMor = this.GetLatestSnapshot(snapshotName);
            return this.RevertToSnapshot(snapshotMor, suppressPowerOn);
        }

        /// <summary>
        /// Waits for the revert task and returns whether it succeeded.
        /// </summary>
        public bool RevertToSnapshot(Vim25Api.ManagedObjectReference snapshotMor, bool suppressPowerOn)
        {
            Vim25Api.ManagedObjectReference taskMor = this._vsUtil.VimSvc.RevertToSnapshot_Task(snapshotMor, null, suppressPowerOn, true);
            return this._vsUtil.WaitForTaskDone(taskMor);
        }

        /// <summary>
        /// Asks the service to refresh this VM's storage info. The cached runtime here is left
        /// unchanged.
        /// </summary>
        public void RefreshStorageInfo()
        {
            this._vsUtil.VimSvc.RefreshStorageInfo(this._vimMor);
        }
    }
}
