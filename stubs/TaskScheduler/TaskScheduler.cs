// Stand-in for the Windows Task Scheduler's COM interop (TaskScheduler): a scheduler whose root
// folder holds no tasks, so the start-at-logon setting reads as off and setting it changes nothing.
using System.Collections;

namespace TaskScheduler
{
    public enum _TASK_STATE
    {
        TASK_STATE_UNKNOWN = 0,
        TASK_STATE_DISABLED = 1,
        TASK_STATE_QUEUED = 2,
        TASK_STATE_READY = 3,
        TASK_STATE_RUNNING = 4
    }

    public interface IRegisteredTask
    {
        string Name { get; }
        _TASK_STATE State { get; }
        bool Enabled { get; set; }
    }

    public interface IRegisteredTaskCollection : IEnumerable
    {
        int Count { get; }
    }

    public interface ITaskFolder
    {
        IRegisteredTaskCollection GetTasks(int flags);
    }

    public class TaskSchedulerClass
    {
        public void Connect(object serverName, object user, object domain, object password)
        {
        }

        public ITaskFolder GetFolder(string path)
        {
            return new EmptyFolder();
        }

        private class EmptyFolder : ITaskFolder, IRegisteredTaskCollection
        {
            public int Count
            {
                get { return 0; }
            }

            public IRegisteredTaskCollection GetTasks(int flags)
            {
                return this;
            }

            public IEnumerator GetEnumerator()
            {
                return new IRegisteredTask[0].GetEnumerator();
            }
        }
    }
}
