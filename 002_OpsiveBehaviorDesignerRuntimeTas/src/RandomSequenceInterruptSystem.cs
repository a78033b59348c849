/*
 * For each entity carrying InterruptFlag, it checks every random sequence record and repairs that
 * sequence's active child. A record points to its composite in the TaskComponent buffer through
 * Index, and to a slice of the task-order buffer through a start index and a length. Each slice
 * entry maps to a child task through TaskIndex. A repair happens only when the composite is still
 * running but its recorded active child is not; the first running child in the slice then becomes
 * the active child.
 */
using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.GraphDesigner.Runtime.ECS;
using Unity.Burst;
using Unity.Entities;

namespace Opsive.BehaviorDesigner.Runtime.Tasks.Composites
{
    /// <summary>
    /// Updates the active child of the random sequence tasks after an interrupt.
    /// </summary>
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct RandomSequenceInterruptSystem : ISystem
    {
        /// <summary>
        /// Updates the system.
        /// </summary>
        /// <param name="state">The execution state of the system.</param>
        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            foreach (var (tasks, ecsRandomSequenceComponents, taskOrderComponents) in SystemAPI.Query
                         <DynamicBuffer<TaskComponent>, DynamicBuffer<RandomSequenceComponent>, DynamicBuffer<RandomSequenceTaskOrderComponent>>()
                         .WithAll<InterruptFlag>())
            {
                for (int index = 0; index < ecsRandomSequenceComponents.Length; index++)
                {
                    var ecsRandomSequence = ecsRandomSequenceComponents[index];
                    var compositeComponent = tasks[ecsRandomSequence.Index];
                    var taskOrderEndIndex = ecsRandomSequence.TaskOrderStartIndex + ecsRandomSequence.TaskOrderLength;
                    // Skip records whose slice is empty, starts below zero or runs past the
                    // buffer, or whose active position lies outside it. For example, start 4 and
                    // length 3 give an end of 7, so the buffer needs at least 7 entries and the
                    // active position must be 0 to 2.
                    if (ecsRandomSequence.TaskOrderStartIndex >= 0 && ecsRandomSequence.TaskOrderLength != 0 &&
                        taskOrderEndIndex <= taskOrderComponents.Length &&
                        ecsRandomSequence.ActiveRelativeChildIndex < ecsRandomSequence.TaskOrderLength && compositeComponent.Status == TaskStatus.Running)
                    {
                        var activeChildComponent = tasks[taskOrderComponents[ecsRandomSequence.TaskOrderStartIndex + ecsRandomSequence.ActiveRelativeChildIndex].TaskIndex];
                        if (activeChildComponent.Status != TaskStatus.Running)
                        {
                            // Find the child that is still running.
                            ushort relativeChild = 0;
                            // The scan follows the slice's stored order from position 0, and the
                            // first running child wins. If no child is running, the active
                            // position stays unchanged.
                            while (relativeChild < ecsRandomSequence.TaskOrderLength)
                            {
                                if (tasks[taskOrderComponents[ecsRandomSequence.TaskOrderStartIndex + relativeChild].TaskIndex].Status == TaskStatus.Running) {
                                    break;
                                }
                                relativeChild++;
                            }

                            // If the child was found then make it the active child.
                            if (relativeChild < ecsRandomSequence.TaskOrderLength) {
                                ecsRandomSequence.ActiveRelativeChildIndex = relativeChild;
                                // The record is a struct copy, so it must be written back to the
                                // buffer for the new index to persist.
                                ecsRandomSequenceComponents[index] = ecsRandomSequence;
                            }
                        }
                    }
                }
            }
        }
    }
}
