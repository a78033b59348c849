namespace Opsive.BehaviorDesigner.Runtime
{
    using Opsive.BehaviorDesigner.Runtime.Systems;
    using Unity.Entities;

    /// <summary>
    /// Adds the systems that every running tree needs.
    /// </summary>
    public static class BehaviorTreeExecution
    {
        /// <summary>
        /// Adds the cleanup system to the end of the behavior tree group. A group keeps a system once however often it is added.
        /// </summary>
        /// <param name="world">The world of the group.</param>
        /// <param name="behaviorTreeSystemGroup">The behavior tree group.</param>
        public static void AddCleanupSystems(World world, ComponentSystemGroup behaviorTreeSystemGroup)
        {
            behaviorTreeSystemGroup.AddSystemToUpdateList(world.GetOrCreateSystem(typeof(EvaluationCleanupSystem)));
        }

        /// <summary>
        /// Adds the system that reevaluates the tasks that have ended while their parent runs.
        /// </summary>
        /// <param name="world">The world of the group.</param>
        /// <param name="beforeTraversalSystemGroup">The group that runs before the traversal.</param>
        public static void AddReevaluateSystem(World world, ComponentSystemGroup beforeTraversalSystemGroup)
        {
            beforeTraversalSystemGroup.AddSystemToUpdateList(world.GetOrCreateSystem(typeof(ReevaluationSystem)));
        }
    }
}
