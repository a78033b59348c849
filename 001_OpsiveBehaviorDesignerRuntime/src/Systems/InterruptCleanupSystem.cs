using Opsive.BehaviorDesigner.Runtime.Components;
using Opsive.BehaviorDesigner.Runtime.Data;
using Opsive.BehaviorDesigner.Runtime.Groups;
using Unity.Burst;
using Unity.Entities;

namespace Opsive.BehaviorDesigner.Runtime.Systems
{
    /// <summary>
    /// Executes before the traversal and cleans up the interrups.
    /// </summary>
    [UpdateInGroup(typeof(InterruptSystemGroup), OrderLast = true)]
    [BurstCompile]
    public partial struct InterruptCleanupSystem : ISystem
    {
        /// <summary>
        /// Update the system.
        /// </summary>
        /// <param name="state">Reference to the current state of the system.</param>
        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            // Only entities carrying InterruptFlag are visited, and OrderLast makes this run after
            // the other systems in InterruptSystemGroup.
            foreach (var (branch,entity) in SystemAPI.Query<DynamicBuffer<BranchComponent>>().WithAll<InterruptFlag>().WithEntityAccess())
            {
                // Foreach iteration variables are read-only and cannot be passed by ref, so the
                // buffer goes into a local first.
                var branchComponents = branch;
                BeforeTraversalCore.CleanupInterrupts(state.EntityManager, entity, ref branchComponents);
            }
        }
    }
}
