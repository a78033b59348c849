using Opsive.BehaviorDesigner.Runtime.Components;
using Unity.Burst;
using Unity.Entities;

namespace Opsive.BehaviorDesigner.Runtime.Tasks.Composites
{
    /// <summary>
    /// Moves the active child of a Selector to the first running child when the current active child is no longer running.
    /// </summary>
    [BurstCompile]
    [DisableAutoCreation]
    public partial struct SelectorInterruptSystem : ISystem
    {
        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            // Process each selector node that has active interrupts.
            foreach (var (tasks, selectors) in
                SystemAPI.Query<DynamicBuffer<TaskComponent>, DynamicBuffer<SelectorComponent>>()
                    .WithAll<InterruptFlag>())
            {
                for (int s = 0; s < selectors.Length; s++)
                {
                    var selector = selectors[s];

                    // Only act if there's an active child.
                    if (selector.ActiveChildIndex == ushort.MaxValue)
                        continue;
                    // A stale or corrupt index would otherwise read past the task buffer.
                    if (selector.ActiveChildIndex >= tasks.Length)
                        continue;

                    var activeChild = tasks[selector.ActiveChildIndex];

                    // The active child is still running; nothing to change.
                    if (activeChild.Status == TaskStatus.Running)
                        continue;

                    // Walk the children in order and take the first running one.
                    ushort next = (ushort)(selector.Index + 1);
                    // ushort.MaxValue marks the end of the sibling chain. For a selector at index
                    // 3, the first child is at 4, then each SiblingIndex is followed. If no child
                    // is running, ActiveChildIndex keeps its old value.
                    while (next != ushort.MaxValue && next < tasks.Length)
                    {
                        if (tasks[next].Status == TaskStatus.Running)
                        {
                            selector.ActiveChildIndex = next;
                            // SelectorComponent is a struct, so the modified copy must be written
                            // back to the buffer or the new active child is lost.
                            selectors[s] = selector;
                            break;
                        }
                        next = tasks[next].SiblingIndex;
                    }
                }
            }
        }
    }
}
