using System;
using System.Collections.Generic;
using log4net;
namespace ZENRATEC.SnapAgent.Util
{
    public class TaskManager
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(TaskManager));

        protected static TaskManager _this = null;

        /// <summary>
        /// Keyed by task id. Every read and write happens under the same lock on this instance.
        /// </summary>
        protected Dictionary<string, TaskStatus> _taskStatusMap = new Dictionary<string, TaskStatus>();

        private TaskManager()
        {
        }

        /// <summary>
        /// Created on first call; later calls return the same instance, so all callers share one
        /// task map.
        /// </summary>
        public static TaskManager GetInstance()
        {
            if (_this == null)
            {
                _this = new TaskManager();
            }
            return _this;
        }

        public class TaskStatus
        {
            public string TaskId { get; set; }
            public int State { get; set; }
            private int _progress;
            public int Progress
            {
                get
                {
                    return _progress;
                }
                set
                {
                    // Values over 100 are capped; negative values are stored as given. Example: 90
                    // plus 20 gives 100.
                    _progress = value > 100 ? 100 : value;
                }
            }
            public int SnapAction { get; set; }
            public string TaskLunNaa { get; set; }

            public int ResultCode { get; set; }
            public string ResultMessage { get; set; }


            /// <summary>
            /// State and action are stored as ints, so comparisons elsewhere cast the enum values.
            /// </summary>
            public TaskStatus(string taskId, string taskLunNaa, TaskState state, int progress, SnapAction snapAction, int resultCode, string resultMessage)
            {
                this.TaskId = taskId;
                this.State = (int)state;
                this.Progress = progress;
                this.SnapAction = (int)snapAction;
                this.ResultCode = resultCode;
                this.ResultMessage = resultMessage;
                this.TaskLunNaa = taskLunNaa;
            }
        }

        public enum TaskState { Done = 0, Idel = 1, Running = 2, Abort = 3, Error = 4, Unknow = 5 }
        public enum SnapAction { takeSnapshot = 0, revertSnapshot = 1, unknown = 2 }

        public TaskStatus AddTaskStatus(string taskId, string taskLunNaa, TaskState state, int progress, SnapAction snapAction, int resultCode, string resultMessage)
        {
            return AddTaskStatus(new TaskStatus(taskId, taskLunNaa,  state, progress, snapAction, resultCode, resultMessage));
        }

        public TaskStatus AddTaskStatus(TaskStatus taskStatus)
        {
            lock (this)
            {
                // Indexer assignment replaces an entry with the same id instead of throwing on a
                // duplicate.
                _taskStatusMap[taskStatus.TaskId] = taskStatus;
                return taskStatus;
            }
        }

        public TaskStatus IncreaseTaskStatusProgress(string taskId, int progress)
        {
            lock (this)
            {
                if (_taskStatusMap.ContainsKey(taskId))
                {
                    TaskStatus taskStatus = _taskStatusMap[taskId];
                    // Goes through the Progress setter, so the sum is capped at 100.
                    taskStatus.Progress += progress;
                    return taskStatus;
                }
                return null;
            }
        }

        public TaskStatus UpdateTaskStatusProgress(string taskId, int progress)
        {
            lock (this)
            {
                try
                {
                    if (_taskStatusMap.ContainsKey(taskId))
                    {
                        TaskStatus taskStatus = _taskStatusMap[taskId];
                        taskStatus.Progress = progress;
                        return taskStatus;
                    }
                    return null;
                }
                catch (Exception )
                {
                    // Any exception gives the same null result as an unknown id.
                    return null;
                }
            }
        }

        public TaskStatus UpdateTaskStatus(string taskId, string taskLunNaa, TaskState state, int progress, SnapAction snapAction, int resultCode, string resultMessage)
        {
            return UpdateTaskStatus(new TaskStatus(taskId, taskLunNaa, state, progress, snapAction, resultCode, resultMessage));
        }

        public TaskStatus UpdateTaskStatus(TaskStatus taskStatus)
        {
            lock (this)
            {
                // Logged before the id check, so an error is logged even when the update is then
                // dropped.
                if (taskStatus.State == (int)TaskState.Error)
                {
                    _log.Error(string.Format("Task failed! taskId {0}, taskLunNaa {1}, state {2}, progress {3}, snapAction {4}, resultCode {5}, resultMessage {6}",
                        taskStatus.TaskId, taskStatus.TaskLunNaa, taskStatus.State, taskStatus.Progress, taskStatus.SnapAction, taskStatus.ResultCode, taskStatus.ResultMessage));
                }

                // Only replaces an existing entry. An unknown id returns null and stores nothing.
                if (_taskStatusMap.ContainsKey(taskStatus.TaskId))
                {
                    _taskStatusMap[taskStatus.TaskId] = taskStatus;
                    return taskStatus;
                }
                return null;
            }
        }

        public TaskStatus GetTaskStatus(string taskId)
        {
            lock (this)
            {
                if (_taskStatusMap.ContainsKey(taskId))
                {
                    TaskStatus taskStatus = _taskStatusMap[taskId];
                    // Done, Abort and Error entries are removed on read, so a finished status is
                    // returned once and the next call returns null.
                    switch (taskStatus.State)
                    {
                        case (int)TaskState.Done:
                        case (int)TaskState.Abort:
                        case (int)TaskState.Error:
                            _taskStatusMap.Remove(taskId);
                            break;
                        default:
                            break;
                    }
                    return taskStatus;
                }
                return null;
            }
        }

        public bool AreLunsBusy(string taskLunNaa)
        {
            // The lock keeps writers out while the map is enumerated.
            lock (this) { 
                // Both lists are comma-separated and compared as exact strings without trimming.
                // Only Idel, Running and Unknow tasks count. Example: checking "a,b" against a
                // running task with "b,c" returns true.
                string[] checkingNaas = taskLunNaa.Split(',');
                foreach (KeyValuePair<string, TaskStatus> status in _taskStatusMap)
                {
                    TaskStatus taskStatus = status.Value;
                    string[] naas = taskStatus.TaskLunNaa.Split(',');
                    switch (taskStatus.State)
                    {
                        case (int)TaskState.Done:
                        case (int)TaskState.Abort:
                        case (int)TaskState.Error:
                            break;
                        default:
                            foreach (string checkingNaa in checkingNaas)
                            {
                                foreach (string naa in naas)
                                {
                                    if (naa == checkingNaa)
                                    {
                                        _log.Info(string.Format("LUN {0} is busy in Task {1}.", naa, taskStatus.TaskId));
                                        return true;
                                    }
                                }
                            }

                            break;
                    }
                }

                return false;
            }
        }

        public void RemoveTaskStatus(string taskId)
        {
            lock (this)
            {
                // An unknown id does nothing.
                if (_taskStatusMap.ContainsKey(taskId))
                {
                    _taskStatusMap.Remove(taskId);
                }
            }
        }
    }


}
