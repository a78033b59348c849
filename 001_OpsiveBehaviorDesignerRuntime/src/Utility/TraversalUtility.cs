namespace Opsive.BehaviorDesigner.Runtime.Utility
{
    using Opsive.BehaviorDesigner.Runtime.Components;
    using Unity.Entities;

    /// <summary>
    /// Walks the depth first task buffer.
    /// </summary>
    public static class TraversalUtility
    {
        /// <summary>
        /// Sets each task's ChildUpperIndex to the index of its last descendant, or to its own index when it has none.
        /// </summary>
        /// <param name="taskComponents">The tasks of the tree.</param>
        public static void PopulateChildUpperIndices(ref DynamicBuffer<TaskComponent> taskComponents)
        {
            for (int i = 0; i < taskComponents.Length; ++i) {
                var taskComponent = taskComponents[i];
                taskComponent.ChildUpperIndex = (ushort)i;
                taskComponents[i] = taskComponent;
            }

            // Descendants follow their parent, so walking backwards extends each parent only after its children are complete.
            for (int i = taskComponents.Length - 1; i > 0; --i) {
                var taskComponent = taskComponents[i];
                if (taskComponent.ParentIndex == BehaviorTreeUtility.InvalidIndex) {
                    continue;
                }
                var parentComponent = taskComponents[taskComponent.ParentIndex];
                if (taskComponent.ChildUpperIndex > parentComponent.ChildUpperIndex) {
                    parentComponent.ChildUpperIndex = taskComponent.ChildUpperIndex;
                    taskComponents[taskComponent.ParentIndex] = parentComponent;
                }
            }
        }

        /// <summary>
        /// Returns the number of direct children of the task.
        /// </summary>
        /// <param name="taskComponent">The parent task.</param>
        /// <param name="taskComponents">The tasks of the tree.</param>
        /// <returns>The number of direct children of the task.</returns>
        public static int GetImmediateChildCount(ref TaskComponent taskComponent, ref DynamicBuffer<TaskComponent> taskComponents)
        {
            var childIndex = taskComponent.Index + 1;
            if (childIndex >= taskComponents.Length || taskComponents[childIndex].ParentIndex != taskComponent.Index) {
                return 0;
            }

            var count = 0;
            for (; childIndex != BehaviorTreeUtility.InvalidIndex; childIndex = taskComponents[childIndex].SiblingIndex) {
                count++;
            }
            return count;
        }
    }
}
