/*
 * Returns an IBackgroundTaskQueue chosen by a string name.
 */
namespace NorvaVel.Reports.Core.Interfaces
{
    public interface ITaskQueueFactory
    {
        IBackgroundTaskQueue GetTaskQueue(string name);
    }
}
