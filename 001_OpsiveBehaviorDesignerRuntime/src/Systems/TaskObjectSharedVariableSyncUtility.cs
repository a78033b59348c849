using Opsive.GraphDesigner.Runtime.Variables;
using Unity.Collections;
using Unity.Entities;

namespace Opsive.BehaviorDesigner.Runtime.Systems
{
    /// <summary>
    /// Keeps the shared variables of the task objects and of the entity's buffer alike while task objects run.
    /// </summary>
    public static class TaskObjectSharedVariableSyncUtility
    {
        /// <summary>
        /// Copies the entity's shared variable values into the tree the first time that the entity is visited.
        /// </summary>
        /// <param name="world">The world of the entity.</param>
        /// <param name="entity">The entity of the tree.</param>
        /// <param name="behaviorTree">The tree that runs on the entity.</param>
        /// <param name="visitedEntities">The entities visited during this update.</param>
        /// <param name="touchedEntities">The entities whose values must be copied back.</param>
        public static void SyncToManagedIfNeeded(World world, Entity entity, BehaviorTree behaviorTree, NativeHashSet<Entity> visitedEntities, NativeList<Entity> touchedEntities)
        {
            if (!visitedEntities.Add(entity) || !world.EntityManager.HasBuffer<SharedVariableElement>(entity)) {
                return;
            }

            touchedEntities.Add(entity);
            var sharedVariables = world.EntityManager.GetBuffer<SharedVariableElement>(entity);
            for (int i = 0; i < sharedVariables.Length; ++i) {
                behaviorTree.SharedVariables[i].FromElement(sharedVariables[i]);
            }
        }

        /// <summary>
        /// Copies the shared variable values of each touched entity's tree back into its buffer.
        /// </summary>
        /// <param name="world">The world of the entities.</param>
        /// <param name="touchedEntities">The entities whose values were copied to their tree.</param>
        public static void SyncTouchedEntitiesToECS(World world, NativeList<Entity> touchedEntities)
        {
            for (int i = 0; i < touchedEntities.Length; ++i) {
                var behaviorTree = BehaviorTree.GetBehaviorTree(touchedEntities[i]);
                var sharedVariables = world.EntityManager.GetBuffer<SharedVariableElement>(touchedEntities[i]);
                for (int j = 0; j < sharedVariables.Length; ++j) {
                    sharedVariables[j] = behaviorTree.SharedVariables[j].ToElement();
                }
            }
        }
    }
}
