using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.BehaviorDesigner.Runtime.Utility;
using Opsive.GraphDesigner.Runtime.ECS.Services;
using Unity.Burst;
using Unity.Entities;

namespace Opsive.BehaviorDesigner.Runtime.Tasks.Composites
{
    /// <summary>
    /// The sequence interrupt system updates the active child index if the status has changed.
    /// </summary>
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct SequenceInterruptSystem : ISystem
    {
        /// <summary>
        /// Updates the active child index of the interrupted sequence tasks.
        /// </summary>
        /// <param name="state">A mutable copy of the world's latest state.</param>
        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            // Check all of the interrupted hierarchies. The sibling index of the task may have changed which needs a new active child index.
            foreach (var (tasks, sequenceComponents) in SystemAPI.Query<DynamicBuffer<TaskComponent>, DynamicBuffer<SequenceComponent>>().WithAll<InterruptFlag>())
            {
                for (int i = 0; i < sequenceComponents.Length; ++i) {
                    var sequenceComponent = sequenceComponents[i];
                    // Skip sequences with no active child or an index outside the task buffer.
                    if (sequenceComponent.ActiveChildIndex == BehaviorTreeUtility.InvalidIndex || sequenceComponent.ActiveChildIndex >= tasks.Length) {
                        continue;
                    }

                    var activeTask = tasks[sequenceComponent.ActiveChildIndex];
                    // A still-running active child needs no change.
                    if (activeTask.Status == TaskStatus.Running) {
                        continue;
                    }

                    // Find the new active child index. This can happen if the behavior tree loops. Go through each sibling index.
                    var siblingIndex = (ushort)(sequenceComponent.Index + 1);
                    // Walk starts at the first child (Index + 1) and follows SiblingIndex links
                    // until a running task, InvalidIndex or an index past the buffer ends it.
                    while (siblingIndex != BehaviorTreeUtility.InvalidIndex && siblingIndex < tasks.Length && tasks[siblingIndex].Status != TaskStatus.Running) {
                        // Move to the next sibling.
                        siblingIndex = tasks[siblingIndex].SiblingIndex;
                    }

                    // Only override the value if a running sibling was found.
                    if (siblingIndex != BehaviorTreeUtility.InvalidIndex && siblingIndex < tasks.Length) {
                        // With no running sibling the old, non-running index stays.
                        sequenceComponent.ActiveChildIndex = siblingIndex;
                    }
                    // The buffer element was read as a copy, so it must be written back or the new
                    // index is lost.
                    sequenceComponents[i] = sequenceComponent;
                }
            }
        }
    }
}
