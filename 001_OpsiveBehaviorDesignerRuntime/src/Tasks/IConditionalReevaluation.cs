namespace Opsive.BehaviorDesigner.Runtime.Tasks
{
    /// <summary>
    /// A task object that can be reevaluated after it has ended, while its parent still runs.
    /// </summary>
    public interface IConditionalReevaluation
    {
        /// <summary>
        /// Reevaluates the task.
        /// </summary>
        /// <returns>The new status of the task.</returns>
        TaskStatus OnReevaluateUpdate();
    }
}
