// Stand-in for Unity's Entities package: the entity, the component and system interfaces and the attributes
// that the project uses. It is not the engine; it lets the project's code run.
using System;

namespace Unity.Entities
{
    /// <summary>
    /// Identifies an entity of a world.
    /// </summary>
    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;

        public bool Equals(Entity other) => Index == other.Index && Version == other.Version;
        public override bool Equals(object obj) => obj is Entity other && Equals(other);
        public override int GetHashCode() => Index * 397 ^ Version;
        public override string ToString() => $"Entity({Index}:{Version})";
    }

    /// <summary>A component: a struct, or a managed class.</summary>
    public interface IComponentData { }
    /// <summary>An element of a dynamic buffer.</summary>
    public interface IBufferElementData { }
    /// <summary>A component that can be enabled and disabled without a structural change.</summary>
    public interface IEnableableComponent { }
    /// <summary>An unmanaged system whose OnCreate, OnUpdate and OnDestroy(ref SystemState) the world calls.</summary>
    public interface ISystem { }
    /// <summary>Marks a system that the engine's code generation has seen.</summary>
    public interface ISystemCompilerGenerated { }
    /// <summary>A job whose Execute method runs once for each entity of a query.</summary>
    public interface IJobEntity { }

    /// <summary>Keeps the default world from creating the system.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class DisableAutoCreationAttribute : Attribute { }

    /// <summary>The group that the default world puts the system in.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class UpdateInGroupAttribute : Attribute
    {
        public UpdateInGroupAttribute(Type groupType) { GroupType = groupType; }
        public Type GroupType { get; }
        public bool OrderFirst { get; set; }
        public bool OrderLast { get; set; }
    }

    /// <summary>The system updates after the given system of the same group.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class UpdateAfterAttribute : Attribute
    {
        public UpdateAfterAttribute(Type systemType) { SystemType = systemType; }
        public Type SystemType { get; }
    }

    /// <summary>A job runs only on the entities that have these components too.</summary>
    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class WithAllAttribute : Attribute
    {
        public WithAllAttribute(params Type[] types) { Types = types; }
        public Type[] Types { get; }
    }

    /// <summary>The job parameter receives the entity's position in the query.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityIndexInQueryAttribute : Attribute { }
}
