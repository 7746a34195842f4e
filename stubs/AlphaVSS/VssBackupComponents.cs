// Stand-in for AlphaVSS (Alphaleonis.Win32.Vss): the backup components of one requester.
// A backup runs as on Windows: initialize, gather the writers (only the enabled writer classes
// when some were enabled), add their components, start a snapshot set (one at a time on the host),
// add volumes, prepare, snapshot, complete (or abort). Calls out of that order throw VssBadStateException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alphaleonis.Win32.Vss
{
    internal class VssBackupComponents : IVssBackupComponents
    {
        private static readonly object _hostLock = new object();
        private static Guid _hostSnapshotSet = Guid.Empty;

        private class Component : IVssWMComponent, IVssComponent
        {
            public bool Selectable { get; set; }
            public VssComponentType Type { get; set; }
            public string LogicalPath { get; set; }
            public string ComponentName { get; set; }
            public IList<VssWMFileDescriptor> Files { get; set; }
        }

        private class Writer : IVssExamineWriterMetadata
        {
            public string WriterName { get; set; }
            public string InstanceName { get; set; }
            public Guid InstanceId { get; set; }
            public Guid WriterId { get; set; }
            public IList<IVssWMComponent> Components { get; set; }
            public VssWriterState State { get; set; }
        }

        private class AddedComponents : IVssWriterComponents
        {
            public Guid WriterId { get; set; }
            public IList<IVssComponent> Components { get; set; }
        }

        private bool _initialized;
        private readonly List<Guid> _enabledClasses = new List<Guid>();
        private readonly List<Writer> _writers = new List<Writer>();
        private readonly List<AddedComponents> _components = new List<AddedComponents>();
        private readonly List<VssWriterStatusInfo> _status = new List<VssWriterStatusInfo>();
        private Guid _snapshotSet = Guid.Empty;
        private readonly Dictionary<string, Guid> _volumes = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        private bool _prepared;
        private bool _snapshotDone;

        public IList<IVssExamineWriterMetadata> WriterMetadata
        {
            get { return _writers.Cast<IVssExamineWriterMetadata>().ToList(); }
        }

        public IList<VssWriterStatusInfo> WriterStatus
        {
            get { return _status; }
        }

        public IList<IVssWriterComponents> WriterComponents
        {
            get { return _components.Cast<IVssWriterComponents>().ToList(); }
        }

        /// <summary>
        /// The xml argument is ignored here, while Windows loads a saved backup document into the
        /// components when one is given.
        /// </summary>
        public void InitializeForBackup(string xml)
        {
            if (_initialized)
                throw new VssBadStateException("InitializeForBackup was already called.");
            _initialized = true;
        }

        /// <summary>
        /// All four settings are ignored and only the initialize check runs, while Windows sets the
        /// backup type and component selection from them.
        /// </summary>
        public void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport)
        {
            RequireInitialized();
        }

        public void SetContext(VssSnapshotContext context)
        {
            RequireInitialized();
        }

        public void EnableWriterClasses(Guid[] writerClassIds)
        {
            RequireInitialized();
            _enabledClasses.AddRange(writerClassIds);
        }

        public void GatherWriterMetadata()
        {
            RequireInitialized();
            _writers.Clear();
            // Writers are read from the file named by AGENT_HOST_FILE, not from the writers
            // running on the machine. Each line holds one component as
            // writer|id|name|component|paths, with ';' between paths. With no such file, the
            // writer list stays empty.
            string hostFile = Environment.GetEnvironmentVariable("AGENT_HOST_FILE");
            if (string.IsNullOrEmpty(hostFile) || !File.Exists(hostFile))
                return;

            foreach (string line in File.ReadAllLines(hostFile))
            {
                string[] f = line.Split('|');
                if (f.Length < 5 || f[0] != "writer")
                    continue;
                Guid writerId = new Guid(f[1]);
                if (_enabledClasses.Count > 0 && !_enabledClasses.Contains(writerId))
                    continue;

                Writer writer = _writers.Find(w => w.WriterId == writerId);
                if (writer == null)
                {
                    writer = new Writer { WriterId = writerId, WriterName = f[2], InstanceName = f[2], InstanceId = Guid.NewGuid(),
                        Components = new List<IVssWMComponent>(), State = VssWriterState.Stable };
                    _writers.Add(writer);
                }
                writer.Components.Add(new Component { Selectable = true, Type = VssComponentType.FileGroup, LogicalPath = "", ComponentName = f[3],
                    Files = f[4].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => new VssWMFileDescriptor { Path = p }).ToList() });
            }
        }

        public void GatherWriterStatus()
        {
            RequireInitialized();
            _status.Clear();
            foreach (Writer writer in _writers)
            {
                // Every writer reports no failure and no error code, whatever happened, while on
                // Windows writers report their own failures.
                _status.Add(new VssWriterStatusInfo { Name = writer.WriterName, State = writer.State, Failure = 0, ApplicationErrorCode = 0, ApplicationErrorMessage = "" });
            }
        }

        public void AddComponent(Guid instanceId, Guid writerId, VssComponentType componentType, string logicalPath, string componentName)
        {
            RequireInitialized();
            Writer writer = _writers.Find(w => w.InstanceId == instanceId && w.WriterId == writerId);
            IVssWMComponent component = writer == null ? null : writer.Components.FirstOrDefault(c => c.ComponentName == componentName && c.LogicalPath == logicalPath);
            if (component == null)
                throw new VssException("No component " + componentName + " of writer " + writerId + ".");

            AddedComponents added = _components.Find(c => c.WriterId == writerId);
            if (added == null)
            {
                added = new AddedComponents { WriterId = writerId, Components = new List<IVssComponent>() };
                _components.Add(added);
            }
            added.Components.Add((IVssComponent)component);
        }

        public Guid StartSnapshotSet()
        {
            RequireInitialized();
            lock (_hostLock)
            {
                if (_hostSnapshotSet != Guid.Empty)
                    throw new VssSnapshotSetInProgressException("Another snapshot set is in progress.");
                _hostSnapshotSet = _snapshotSet = Guid.NewGuid();
            }
            _volumes.Clear();
            _prepared = false;
            _snapshotDone = false;
            return _snapshotSet;
        }

        /// <summary>
        /// The provider id is ignored and the volume name is not checked against real volumes; only
        /// a new snapshot id is recorded.
        /// </summary>
        public Guid AddToSnapshotSet(string volumeName, Guid providerId)
        {
            if (_snapshotSet == Guid.Empty)
                throw new VssBadStateException("No snapshot set was started.");
            if (_volumes.ContainsKey(volumeName))
                throw new VssObjectAlreadyExistsException("The volume " + volumeName + " is already in the snapshot set.");
            Guid snapshotId = Guid.NewGuid();
            _volumes[volumeName] = snapshotId;
            return snapshotId;
        }

        public void PrepareForBackup()
        {
            if (_snapshotSet == Guid.Empty)
                throw new VssBadStateException("No snapshot set was started.");
            SetWriterState(VssWriterState.WaitingForFreeze);
            _prepared = true;
        }

        public void DoSnapshotSet()
        {
            // No shadow copy is made here; only the writer states and the flags change.
            if (!_prepared)
                throw new VssBadStateException("PrepareForBackup was not called.");
            SetWriterState(VssWriterState.WaitingForBackupComplete);
            _snapshotDone = true;
        }

        public void BackupComplete()
        {
            if (!_snapshotDone)
                throw new VssBadStateException("DoSnapshotSet was not called.");
            SetWriterState(VssWriterState.Stable);
            EndSnapshotSet();
        }

        public void AbortBackup()
        {
            SetWriterState(VssWriterState.Stable);
            EndSnapshotSet();
        }

        public void Dispose()
        {
            EndSnapshotSet();
        }

        private void RequireInitialized()
        {
            if (!_initialized)
                throw new VssBadStateException("InitializeForBackup was not called.");
        }

        private void SetWriterState(VssWriterState state)
        {
            foreach (Writer writer in _writers)
                writer.State = state;
        }

        private void EndSnapshotSet()
        {
            lock (_hostLock)
            {
                if (_snapshotSet != Guid.Empty && _hostSnapshotSet == _snapshotSet)
                    _hostSnapshotSet = Guid.Empty;
            }
            _snapshotSet = Guid.Empty;
            _prepared = false;
            _snapshotDone = false;
        }
    }
}
