using System.Threading;

namespace Ec2ConfigLibrary.Model
{
    /// <summary>
    /// A plug-in running on its own thread.
    /// </summary>
    public class ThreadObject
    {
        public ThreadObject(Thread runnerThread, object worker)
        {
            RunnerThread = runnerThread;
            WorkerObject = worker;
        }

        public Thread RunnerThread { get; private set; }

        public object WorkerObject { get; private set; }
    }
}
