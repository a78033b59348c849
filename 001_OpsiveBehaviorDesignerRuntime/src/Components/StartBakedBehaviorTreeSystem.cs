using System.Runtime.CompilerServices;

namespace Opsive.BehaviorDesigner.Runtime.Components
{
    using Opsive.BehaviorDesigner.Runtime;
    using Opsive.BehaviorDesigner.Runtime.Groups;
    using Opsive.BehaviorDesigner.Runtime.Utility;
    using Opsive.Shared.Utility;
    using Unity.Burst;
    using Unity.Collections;
    using Unity.Entities;

    /// <summary>
    /// Starts the baked BehaviorTree if it wasn't set to start when the authoring component's OnEnable is called.
    /// </summary>
    public partial struct StartBakedBehaviorTreeSystem : ISystem
    {
        /// <summary>
        /// Called when the system is created.
        /// </summary>
        /// <param name="state">A reference to the current state of the system.</param>
        private void OnCreate(ref SystemState state)
        {
            // BakedBehaviorTree is removed from every processed entity, so the system stops
            // updating once no unprocessed trees remain.
            state.RequireForUpdate<BakedBehaviorTree>();
        }

        /// <summary>
        /// Called when the system is updated.
        /// </summary>
        /// <param name="state">A reference to the current state of the system.</param>
        private void OnUpdate(ref SystemState state)
        {
            // The additional systems play an important roll in the execution ordering.
            var reevaluateSystemGroup = state.World.GetOrCreateSystemManaged<ReevaluateTaskSystemGroup>();
            var interruptSystemGroup = state.World.GetOrCreateSystemManaged<InterruptTaskSystemGroup>();
            var traversalSystemGroup = state.World.GetOrCreateSystemManaged<TraversalTaskSystemGroup>();
            var behaviorTreeSystemGroup = state.World.GetOrCreateSystemManaged<BehaviorTreeSystemGroup>();
            BehaviorTreeExecution.AddCleanupSystems(state.World, behaviorTreeSystemGroup);

            var addReevaluateSystem = false;
            // Removing components or adding DeferredBakedBehaviorTreeStart while the query is
            // being iterated would be a structural change, so both are recorded here and applied
            // after the loop.
            var entityCommandBuffer = new EntityCommandBuffer(state.WorldUpdateAllocator);
            foreach (var bakedBehaviorTree in SystemAPI.Query<BakedBehaviorTree>().WithEntityAccess()) {
                var behaviorTreeData = bakedBehaviorTree.Item1;
                var behaviorTreeEntity = bakedBehaviorTree.Item2;
                AddSystems(state.World, reevaluateSystemGroup, behaviorTreeData.ReevaluateTaskSystems);
                AddSystems(state.World, interruptSystemGroup, behaviorTreeData.InterruptTaskSystems);
                AddSystems(state.World, traversalSystemGroup, behaviorTreeData.TraversalTaskSystems);

                // Any structural change to this entity would invalidate this buffer, which is
                // another reason changes go through the command buffer.
                var taskBuffer = state.World.EntityManager.GetBuffer<TaskComponent>(behaviorTreeEntity);
                // First initialize the flags. These will be compared against the ReevaluationTaskComponent and ReevaluationChildIndexComponent flags.
                for (int i = 0; i < taskBuffer.Length; ++i) {
                    var task = taskBuffer[i];
                    // TagStableTypeHashes is indexed in step with the task buffer, so it needs at
                    // least as many entries as there are tasks.
                    task.FlagComponentType = ComponentType.FromTypeIndex(TypeManager.GetTypeIndexFromStableTypeHash(behaviorTreeData.TagStableTypeHashes[i]));
                    taskBuffer[i] = task;
                }
                // Next store the child parent relationship. This is how the tasks know how far to iterate during the traversal.
                TraversalUtility.PopulateChildUpperIndices(ref taskBuffer);

                if (state.World.EntityManager.HasBuffer<ReevaluateTaskComponent>(behaviorTreeEntity)) {
                    var reevaluateBuffer = state.World.EntityManager.GetBuffer<ReevaluateTaskComponent>(behaviorTreeEntity);
                    // A single tree with reevaluate tasks is enough to need the shared
                    // reevaluation system, which is added once after the loop.
                    addReevaluateSystem = true;
                    // First initialize the flags. These will be compared against the ReevaluationTaskComponent flags.
                    for (int i = 0; i < reevaluateBuffer.Length; ++i) {
                        var reevaluateTask = reevaluateBuffer[i];
                        // ReevaluateFlagStableTypeHashes must line up index for index with the
                        // reevaluate buffer.
                        reevaluateTask.ReevaluateFlagComponentType = ComponentType.FromTypeIndex(TypeManager.GetTypeIndexFromStableTypeHash(
                            behaviorTreeData.ReevaluateFlagStableTypeHashes[i]));
                        reevaluateBuffer[i] = reevaluateTask;
                    }
                }

                // Start the BehaviorTree if it isn't deferred.
                if (behaviorTreeData.StartWhenEnabled) {
                    BehaviorTree.StartBranch(state.World, behaviorTreeEntity, (ushort)behaviorTreeData.StartEventConnectedIndex, behaviorTreeData.StartEvaluation);
                } else {
                    entityCommandBuffer.AddComponent(behaviorTreeEntity, new DeferredBakedBehaviorTreeStart()
                    {
                        StartEventConnectedIndex = (ushort)behaviorTreeData.StartEventConnectedIndex,
                        StartEvaluation = behaviorTreeData.StartEvaluation
                    });
                }

                // The DynamicBuffers have been set. The BehaviorTree can now start.
                entityCommandBuffer.RemoveComponent<BakedBehaviorTree>(behaviorTreeEntity);
            }

            if (addReevaluateSystem) {
                // The reevaluation system is used to check if the conditions have changed.
                BehaviorTreeExecution.AddReevaluateSystem(state.World, state.World.GetOrCreateSystemManaged<BeforeTraversalSystemGroup>());
            }

            // Keep the systems sorted so the more specific components are updated first. It is possible for multiple components to be on one game object.
            reevaluateSystemGroup.SortSystems();
            interruptSystemGroup.SortSystems();
            traversalSystemGroup.SortSystems();

            // Applies the removals and deferred-start components only after all trees have been
            // set up.
            entityCommandBuffer.Playback(state.EntityManager);
            entityCommandBuffer.Dispose();
        }

        /// <summary>
        /// Adds the specified systems to the group.
        /// </summary>
        /// <param name="world">The world that the systems are being added to.</param>
        /// <param name="group">The group that the systems are being added to.</param>
        /// <param name="systemTypes">The types of systems that should be added to the group.</param>
        private void AddSystems(World world, ComponentSystemGroup group, string[] systemTypes)
        {
            // A null array means the tree needs no systems of this kind.
            if (systemTypes == null) {
                return;
            }

            for (int i = 0; i < systemTypes.Length; ++i) {
                // GetOrCreateSystem returns the existing instance, so trees that list the same
                // type share one system.
                group.AddSystemToUpdateList(world.GetOrCreateSystem(TypeUtility.GetType(systemTypes[i])));
            }
        }
    }
}
