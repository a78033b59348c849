namespace Opsive.BehaviorDesigner.Runtime.Utility
{
    /// <summary>
    /// Values shared by the behavior tree.
    /// </summary>
    public static class BehaviorTreeUtility
    {
        /// <summary>
        /// The index that stands for no task.
        /// </summary>
        public const ushort InvalidIndex = ushort.MaxValue;
    }
}
