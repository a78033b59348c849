namespace Opsive.GraphDesigner.Runtime.Variables
{
    using System.Runtime.CompilerServices;
    using Unity.Entities;

    /// <summary>
    /// A named value that the tasks of a tree share, on the managed side.
    /// </summary>
    public abstract class SharedVariable
    {
        public string Name { get; set; }

        /// <summary>
        /// Returns the value as it is stored in the entity's buffer.
        /// </summary>
        internal abstract SharedVariableElement ToElement();

        /// <summary>
        /// Takes the value from the entity's buffer.
        /// </summary>
        internal abstract void FromElement(SharedVariableElement element);
    }

    /// <summary>
    /// A shared variable of the type T.
    /// </summary>
    public class SharedVariable<T> : SharedVariable where T : unmanaged
    {
        public T Value { get; set; }

        internal override SharedVariableElement ToElement() => SharedVariableElement.From(Value);
        internal override void FromElement(SharedVariableElement element) => Value = element.Get<T>();
    }

    /// <summary>
    /// The value of one shared variable on the entity: the bits of an unmanaged value of up to eight bytes (bool, int, float, ...).
    /// </summary>
    public struct SharedVariableElement : IBufferElementData
    {
        public ulong Value;

        public static SharedVariableElement From<T>(T value) where T : unmanaged
        {
            var element = new SharedVariableElement();
            Unsafe.As<ulong, T>(ref element.Value) = value;
            return element;
        }

        public T Get<T>() where T : unmanaged => Unsafe.As<ulong, T>(ref Value);
    }

    /// <summary>
    /// Reads the shared variables of an entity.
    /// </summary>
    public static class SharedVariableElementExtensions
    {
        /// <summary>
        /// Returns the value of the shared variable at the index.
        /// </summary>
        public static T Get<T>(this DynamicBuffer<SharedVariableElement> sharedVariables, int index) where T : unmanaged => sharedVariables[index].Get<T>();
    }
}
