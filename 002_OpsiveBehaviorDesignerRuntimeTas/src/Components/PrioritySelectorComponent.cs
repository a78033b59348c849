namespace Opsive.BehaviorDesigner.Runtime.Components
{
    using Unity.Entities;

    /// <summary>
    /// A Priority Selector task: it runs its children in descending priority until one succeeds.
    /// </summary>
    public struct PrioritySelectorComponent : IBufferElementData
    {
        public ushort Index;
        public BlobAssetReference<PriorityItemsBlob> PriorityItems;    // The children, built when the task is first queued.
        public int SortedOrderStartIndex;                               // This task's slice of the sorted order buffer.
        public ushort SortedOrderLength;
        public ushort ActiveRelativeChildIndex;                         // The position in the slice of the child that runs.
    }

    /// <summary>
    /// A child of a Priority Selector in priority order: a task index.
    /// </summary>
    public struct PrioritySelectorSortedOrderComponent : IBufferElementData
    {
        public ushort Index;
    }

    /// <summary>
    /// The priority of a task.
    /// </summary>
    public struct PriorityValueComponent : IBufferElementData
    {
        public ushort Index;
        public float Value;
    }

    /// <summary>
    /// The children of a Priority Selector.
    /// </summary>
    public struct PriorityItemsBlob
    {
        public BlobArray<PriorityItemBlobEntry> Items;
    }

    /// <summary>
    /// A child of a Priority Selector and its priority value, or ushort.MaxValue when it has none.
    /// </summary>
    public struct PriorityItemBlobEntry
    {
        public ushort TaskIndex;
        public ushort PriorityValueIndex;
    }

    /// <summary>The tree has Priority Selector tasks that run.</summary>
    public struct PrioritySelectorFlag : IComponentData, IEnableableComponent { }
}
