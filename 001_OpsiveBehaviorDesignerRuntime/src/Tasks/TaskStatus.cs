namespace Opsive.BehaviorDesigner.Runtime.Tasks
{
    /// <summary>
    /// The execution status of a task.
    /// </summary>
    public enum TaskStatus : byte
    {
        Inactive,   // The task has not run.
        Queued,     // The task is about to run.
        Running,    // The task is running.
        Success,    // The task has ended with success.
        Failure     // The task has ended with failure.
    }
}
