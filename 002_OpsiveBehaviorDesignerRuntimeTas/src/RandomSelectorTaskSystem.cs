using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.BehaviorDesigner.Runtime.Utility;
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;

namespace Opsive.BehaviorDesigner.Runtime.Tasks.Composites
{
    /// <summary>
    /// System which updates the RandomSelector task.
    /// </summary>
    [DisableAutoCreation]
    [BurstCompile]
    public partial struct RandomSelectorTaskSystem : ISystem
    {
        private EntityQuery m_Query;
        
        /// <summary>
        /// Called when the system is created.
        /// </summary>
        /// <param name="state">The state of the system.</param>
        private void OnCreate(ref SystemState state)
        {
            m_Query = SystemAPI.QueryBuilder().WithAllRW<BranchComponent>().WithAllRW<TaskComponent>()
                .WithAllRW<RandomSelectorComponent>().WithAllRW<RandomSelectorTaskOrderComponent>()
                .WithAll<RandomSelectorFlag, EvaluateFlag>().Build();
        }
        
        /// <summary>
        /// Called when the system is updated.
        /// </summary>
        /// <param name="state">The state of the system.</param>
        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            // Entities run in parallel. Each Execute call touches only the buffers of its own
            // entity.
            state.Dependency = new RandomSelectorJob().ScheduleParallel(m_Query, state.Dependency);
        }
        
        /// <summary>
        /// Describes what this jobs operation should be on.
        /// </summary>
        [BurstCompile]
        private partial struct RandomSelectorJob : IJobEntity
        {
            /// <summary>
            /// Executes this job.
            /// </summary>
            /// <param name="branchComponents">The dynamic buffer of branch components associated with this task.</param>
            /// <param name="taskComponents">The dynamic buffer of task components.</param>
            /// <param name="randomSelectorComponents">The dynamic buffer of random selector components.</param>
            /// <param name="taskOrderComponents">The dynamic buffer of random selector task order components.</param>
            /// <param name="entity">The entity.</param>
            [BurstCompile]
            public void Execute(ref DynamicBuffer<BranchComponent> branchComponents, 
                ref DynamicBuffer<TaskComponent> taskComponents,
                ref DynamicBuffer<RandomSelectorComponent> randomSelectorComponents,
                ref DynamicBuffer<RandomSelectorTaskOrderComponent> taskOrderComponents,
                Entity entity)
            {
                // Multiple random selector components may be added to a single branch component.
                for (int i = 0; i < randomSelectorComponents.Length; ++i) {
                    // Buffer elements are struct copies, so every change must be written back by
                    // index.
                    var randomSelectorComponent = randomSelectorComponents[i];
                    var taskComponent = taskComponents[randomSelectorComponent.Index];
                    
                    // Only continue if the task is queued or running.
                    if(taskComponent.Status != TaskStatus.Queued && taskComponent.Status != TaskStatus.Running) {
                        continue;
                    }

                    var parentBranchComponent = branchComponents[taskComponent.BranchIndex];
                    
                    // The task cannot be executed if it will be interrupted.
                    if (parentBranchComponent.InterruptType != InterruptType.None || !parentBranchComponent.CanExecute)
                    {
                        continue;
                    }
                    
                    if (taskComponent.Status == TaskStatus.Queued) {
                        taskComponent.Status = TaskStatus.Running;
                        taskComponents[taskComponent.Index] = taskComponent;
                        
                        // Initialize the task order components.
                        if(randomSelectorComponent.TaskOrderStartIndex < 0 || randomSelectorComponent.TaskOrderLength == 0) {
                            var count = TraversalUtility.GetImmediateChildCount(ref taskComponent, ref taskComponents);
                            // With no children the selector fails right away and hands control
                            // back to its parent.
                            if (count == 0) {
                                // There are no tasks to run.
                                taskComponent.Status = TaskStatus.Failure;
                                taskComponents[randomSelectorComponent.Index] = taskComponent;

                                // The branch has ended execution.
                                parentBranchComponent.NextIndex = taskComponent.ParentIndex;
                                branchComponents[taskComponent.BranchIndex] = parentBranchComponent;
                                randomSelectorComponents[i] = randomSelectorComponent;
                                continue;
                            }

                            // Add the task order components.
                            randomSelectorComponent.TaskOrderStartIndex = taskOrderComponents.Length;
                            randomSelectorComponent.TaskOrderLength = (ushort)count;
                            // The first child sits directly after its parent. Later children are
                            // reached through the SiblingIndex chain.
                            var currentTaskIndex = taskComponent.Index + 1;
                            for (int j = 0; j < count; ++j) {
                                taskOrderComponents.Add(new RandomSelectorTaskOrderComponent
                                {
                                    TaskIndex = (ushort)currentTaskIndex,
                                });
                                
                                // Move onto the next child.
                                currentTaskIndex = taskComponents[currentTaskIndex].SiblingIndex;
                            }
                        }

                        // Generate a random number generator if it hasn't been initialized.
                        if (randomSelectorComponent.RandomNumberGenerator.state == 0) {
                            // A state of 0 marks the generator as not yet created. A Seed of 0
                            // falls back to the entity index, so agents get different orders.
                            // Selectors on the same entity that share a seed get the same
                            // sequence. The generator is stored back into the component, so the
                            // sequence continues across runs.
                            randomSelectorComponent.RandomNumberGenerator = Random.CreateFromIndex(
                                randomSelectorComponent.Seed != 0 ? 
                                    (uint)randomSelectorComponent.Seed : 
                                    (uint)entity.Index);
                        }
                        
                        // Pick a random child to start with.
                        randomSelectorComponent.ActiveRelativeChildIndex = 0;
                        if (randomSelectorComponent.TaskOrderLength > 1) {
                            // One step of a partial Fisher-Yates shuffle: any slot in the range
                            // may be swapped into the first position. The order left by the
                            // previous run is reused rather than reset, so each run starts from an
                            // already permuted list.
                            var swapIndex = randomSelectorComponent.RandomNumberGenerator.NextInt((int)randomSelectorComponent.TaskOrderLength);
                            // Converts the relative slot into an index in the shared order buffer.
                            var swapActiveIndex = randomSelectorComponent.TaskOrderStartIndex + swapIndex;
                            var activeIndex = randomSelectorComponent.TaskOrderStartIndex;
                            // Swap.
                            var temp = taskOrderComponents[swapActiveIndex];
                            taskOrderComponents[swapActiveIndex] = taskOrderComponents[activeIndex];
                            taskOrderComponents[activeIndex] = temp;
                        }
                        
                        // Update the random selector components.
                        randomSelectorComponents[i] = randomSelectorComponent;

                        // Start executing the first child.
                        parentBranchComponent.NextIndex = taskOrderComponents[randomSelectorComponent.TaskOrderStartIndex +
                                                                              randomSelectorComponent.ActiveRelativeChildIndex].TaskIndex;
                        branchComponents[taskComponent.BranchIndex] = parentBranchComponent;

                        // Update the TaskComponent:
                        // - Queued to signify that the child task is about to run.
                        var nextTaskComponent = taskComponents[parentBranchComponent.NextIndex];
                        nextTaskComponent.Status = TaskStatus.Queued;
                        taskComponents[parentBranchComponent.NextIndex] = nextTaskComponent;
                    }
                    
                    // Keep track of the currently active child while it is running.
                    var activeTaskOrderIndex = randomSelectorComponent.TaskOrderStartIndex + randomSelectorComponent.ActiveRelativeChildIndex;
                    var activeTaskComponent = taskComponents[taskOrderComponents[activeTaskOrderIndex].TaskIndex];
                    // The selector waits for the child that is still running. Nothing has changed
                    // on this path, so no write-back is needed.
                    if(activeTaskComponent.Status == TaskStatus.Queued || activeTaskComponent.Status == TaskStatus.Running) {
                        continue;
                    }

                    // Set the parent status if the last child has finished or if the current child has returned success.
                    if (randomSelectorComponent.ActiveRelativeChildIndex == randomSelectorComponent.TaskOrderLength - 1 ||
                        activeTaskComponent.Status == TaskStatus.Success) {
                        // If the child ended as Inactive, the selector reports Failure.
                        taskComponent.Status = activeTaskComponent.Status != TaskStatus.Inactive ? activeTaskComponent.Status : TaskStatus.Failure;
                        // Reset so the next run starts again from the first slot of the order.
                        randomSelectorComponent.ActiveRelativeChildIndex = 0;
                        taskComponents[randomSelectorComponent.Index] = taskComponent;
                                
                        // The RandomSelector node has stopped running. The next node should represent the parent task.
                        parentBranchComponent.NextIndex = taskComponent.ParentIndex;
                        branchComponents[taskComponent.BranchIndex] = parentBranchComponent;
                    } else {
                        // Select a random task from the remaining set.
                        randomSelectorComponent.ActiveRelativeChildIndex++;
                        var availableChildrenCount = randomSelectorComponent.TaskOrderLength - randomSelectorComponent.ActiveRelativeChildIndex;
                        var activeRelativeChildIdx = randomSelectorComponent.ActiveRelativeChildIndex;
                        if (availableChildrenCount > 1) {
                            // Only slots from the active one onward are still unused, so the
                            // random pick is limited to them. For example, with 4 children and
                            // ActiveRelativeChildIndex 1, availableChildrenCount is 3 and
                            // swapIndex is 1, 2 or 3, so a child that already ran is never picked
                            // again.
                            var swapIndex = activeRelativeChildIdx +
                                            randomSelectorComponent.RandomNumberGenerator.NextInt(availableChildrenCount);
                            var swapActiveIndex = randomSelectorComponent.TaskOrderStartIndex + swapIndex;
                            var activeIndex = randomSelectorComponent.TaskOrderStartIndex + activeRelativeChildIdx;
                            // Swap.
                            var temp = taskOrderComponents[swapActiveIndex];
                            taskOrderComponents[swapActiveIndex] = taskOrderComponents[activeIndex];
                            taskOrderComponents[activeIndex] = temp;
                        }
                                
                        // Start executing the next random child.
                        var nextTaskIndex = taskOrderComponents[randomSelectorComponent.TaskOrderStartIndex + 
                                                                activeRelativeChildIdx].TaskIndex;
                        var nextTaskComponent = taskComponents[nextTaskIndex];

                        // The next node is about to start execution.
                        nextTaskComponent.Status = TaskStatus.Queued;
                        taskComponents[nextTaskIndex] = nextTaskComponent;
                        
                        parentBranchComponent.NextIndex = nextTaskIndex;
                        branchComponents[taskComponent.BranchIndex] = parentBranchComponent;
                    }

                    // The RandomSelector component is always updated.
                    randomSelectorComponents[i] = randomSelectorComponent;
                }
            }
        }
    }
}
