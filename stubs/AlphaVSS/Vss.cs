// Stand-in for AlphaVSS (Alphaleonis.Win32.Vss), the .NET wrapper of Windows' Volume Shadow Copy
// Service: the types and members the snapshot agent calls, nothing else.
// The host's VSS writers are read from the file named by the environment variable AGENT_HOST_FILE
// (the same file of host volumes the QDll stand-in reads), one writer component a line:
//   writer|<writer id>|<writer name>|<component name>|<file paths, ';'-separated>
// Other lines are ignored. Without the setting or the file the host has no writers.
using System;
using System.Collections.Generic;

namespace Alphaleonis.Win32.Vss
{
    public enum VssBackupType { Full = 1 }

    public enum VssSnapshotContext { Backup = 0 }

    public enum VssComponentType { Database = 1, FileGroup = 2 }

    public enum VssWriterState { Stable = 1, WaitingForFreeze = 2, WaitingForBackupComplete = 5 }

    public class VssException : Exception
    {
        public VssException(string message) : base(message) { }
    }

    public class VssObjectAlreadyExistsException : VssException
    {
        public VssObjectAlreadyExistsException(string message) : base(message) { }
    }

    public class VssSnapshotSetInProgressException : VssException
    {
        public VssSnapshotSetInProgressException(string message) : base(message) { }
    }

    public class VssBadStateException : VssException
    {
        public VssBadStateException(string message) : base(message) { }
    }

    public class VssWMFileDescriptor
    {
        public string Path { get; internal set; }
    }

    public interface IVssWMComponent
    {
        bool Selectable { get; }
        VssComponentType Type { get; }
        string LogicalPath { get; }
        string ComponentName { get; }
        IList<VssWMFileDescriptor> Files { get; }
    }

    public interface IVssExamineWriterMetadata
    {
        string WriterName { get; }
        string InstanceName { get; }
        Guid InstanceId { get; }
        Guid WriterId { get; }
        IList<IVssWMComponent> Components { get; }
    }

    public interface IVssComponent
    {
        string ComponentName { get; }
    }

    public interface IVssWriterComponents
    {
        Guid WriterId { get; }
        IList<IVssComponent> Components { get; }
    }

    public class VssWriterStatusInfo
    {
        public string Name { get; internal set; }
        public VssWriterState State { get; internal set; }
        public int Failure { get; internal set; }
        public int ApplicationErrorCode { get; internal set; }
        public string ApplicationErrorMessage { get; internal set; }
    }

    public interface IVssBackupComponents : IDisposable
    {
        IList<IVssExamineWriterMetadata> WriterMetadata { get; }
        IList<VssWriterStatusInfo> WriterStatus { get; }
        IList<IVssWriterComponents> WriterComponents { get; }
        void InitializeForBackup(string xml);
        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
        void SetContext(VssSnapshotContext context);
        void EnableWriterClasses(Guid[] writerClassIds);
        void GatherWriterMetadata();
        void GatherWriterStatus();
        void AddComponent(Guid instanceId, Guid writerId, VssComponentType componentType, string logicalPath, string componentName);
        Guid StartSnapshotSet();
        Guid AddToSnapshotSet(string volumeName, Guid providerId);
        void PrepareForBackup();
        void DoSnapshotSet();
        void BackupComplete();
        void AbortBackup();
    }

    public interface IVssImplementation
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public static class VssUtils
    {
        /// <summary>
        /// AlphaVSS loads the implementation assembly that matches the operating system here. This
        /// stub always returns its own in-process implementation.
        /// </summary>
        public static IVssImplementation LoadImplementation()
        {
            return new VssImplementation();
        }

        private class VssImplementation : IVssImplementation
        {
            public IVssBackupComponents CreateVssBackupComponents()
            {
                return new VssBackupComponents();
            }
        }
    }
}
