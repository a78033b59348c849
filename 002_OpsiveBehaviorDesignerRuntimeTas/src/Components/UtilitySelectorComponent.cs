namespace Opsive.BehaviorDesigner.Runtime.Components
{
    using Unity.Entities;

    /// <summary>
    /// A Utility Selector task: it runs the enabled child with the highest utility.
    /// </summary>
    public struct UtilitySelectorComponent : IBufferElementData
    {
        public ushort Index;
        public BlobAssetReference<UtilityItemsBlob> UtilityItems;  // The children, built when the task is first queued.
        public ulong CanExecuteMask;                                // Bit i: child i may still run.
        public ushort ActiveChildIndex;                             // The position in the items of the child that runs.
    }

    /// <summary>
    /// The utility of a task.
    /// </summary>
    public struct UtilityValueComponent : IBufferElementData
    {
        public ushort Index;
        public float Value;
    }

    /// <summary>
    /// The children of a Utility Selector.
    /// </summary>
    public struct UtilityItemsBlob
    {
        public BlobArray<UtilityItemBlobEntry> Items;
    }

    /// <summary>
    /// A child of a Utility Selector and its utility value, or ushort.MaxValue when it has none.
    /// </summary>
    public struct UtilityItemBlobEntry
    {
        public ushort TaskIndex;
        public ushort UtilityValueIndex;
    }

    /// <summary>The tree has Utility Selector tasks that run.</summary>
    public struct UtilitySelectorFlag : IComponentData, IEnableableComponent { }
}
