namespace Opsive.BehaviorDesigner.Runtime.Data
{
    using Opsive.BehaviorDesigner.Runtime.Components;
    using Opsive.BehaviorDesigner.Runtime.Utility;
    using Unity.Entities;

    /// <summary>
    /// The work on the branches that is done before the traversal.
    /// </summary>
    public static class BeforeTraversalCore
    {
        /// <summary>
        /// Clears the interrupt of each branch once it has been carried out.
        /// </summary>
        /// <param name="entityManager">The entity manager of the tree's world.</param>
        /// <param name="entity">The entity of the tree.</param>
        /// <param name="branchComponents">The branches of the tree.</param>
        public static void CleanupInterrupts(EntityManager entityManager, Entity entity, ref DynamicBuffer<BranchComponent> branchComponents)
        {
            for (int i = 0; i < branchComponents.Length; ++i) {
                var branchComponent = branchComponents[i];
                branchComponent.InterruptType = InterruptType.None;
                branchComponent.InterruptIndex = BehaviorTreeUtility.InvalidIndex;
                branchComponents[i] = branchComponent;
            }
            entityManager.SetComponentEnabled<InterruptFlag>(entity, false);
        }
    }
}
