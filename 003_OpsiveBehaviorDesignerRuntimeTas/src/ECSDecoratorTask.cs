namespace Opsive.BehaviorDesigner.Runtime.Tasks
{
    using Unity.Entities;

    /// <summary>
    /// The base of a decorator task that runs in ECS: TSystem runs it, TComponent stands for it in the entity's buffer and
    /// TFlag lets the system see the tree.
    /// </summary>
    public abstract class ECSDecoratorTask<TSystem, TComponent, TFlag>
        where TSystem : struct, ISystem
        where TComponent : struct, IBufferElementData
        where TFlag : struct, IComponentData, IEnableableComponent
    {
        /// <summary>
        /// The index of the task in the tree.
        /// </summary>
        public ushort RuntimeIndex { get; set; }

        /// <summary>
        /// Returns the buffer element.
        /// </summary>
        /// <returns>The new buffer element.</returns>
        public abstract TComponent GetBufferElement();
    }
}
