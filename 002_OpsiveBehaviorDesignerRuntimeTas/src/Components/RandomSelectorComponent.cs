namespace Opsive.BehaviorDesigner.Runtime.Components
{
    using Unity.Entities;
    using Unity.Mathematics;

    /// <summary>
    /// A Random Selector task: it runs its children in random order until one succeeds.
    /// </summary>
    public struct RandomSelectorComponent : IBufferElementData
    {
        public ushort Index;
        public int Seed;                        // 0 seeds the generator with the entity index.
        public Random RandomNumberGenerator;    // A state of 0 means it has not been created.
        public int TaskOrderStartIndex;         // This task's slice of the task order buffer.
        public ushort TaskOrderLength;
        public ushort ActiveRelativeChildIndex; // The position in the slice of the child that runs.
    }

    /// <summary>
    /// A child of a Random Selector in the order that it is run.
    /// </summary>
    public struct RandomSelectorTaskOrderComponent : IBufferElementData
    {
        public ushort TaskIndex;
    }

    /// <summary>The tree has Random Selector tasks that run.</summary>
    public struct RandomSelectorFlag : IComponentData, IEnableableComponent { }

    /// <summary>
    /// A Random Sequence task: it runs its children in random order until one fails.
    /// </summary>
    public struct RandomSequenceComponent : IBufferElementData
    {
        public ushort Index;
        public int TaskOrderStartIndex;         // This task's slice of the task order buffer.
        public ushort TaskOrderLength;
        public ushort ActiveRelativeChildIndex; // The position in the slice of the child that runs.
    }

    /// <summary>
    /// A child of a Random Sequence in the order that it is run.
    /// </summary>
    public struct RandomSequenceTaskOrderComponent : IBufferElementData
    {
        public ushort TaskIndex;
    }
}
