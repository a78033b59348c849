namespace Opsive.GraphDesigner.Runtime
{
    using System;

    /// <summary>
    /// A node that has a child.
    /// </summary>
    public interface IParentNode { }

    /// <summary>
    /// The icons of a node, by asset GUID, for the dark and the light skin.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NodeIconAttribute : Attribute
    {
        public NodeIconAttribute(string darkIconGuid, string lightIconGuid)
        {
            DarkIconGuid = darkIconGuid;
            LightIconGuid = lightIconGuid;
        }

        public string DarkIconGuid { get; }
        public string LightIconGuid { get; }
    }
}

namespace Opsive.Shared.Utility
{
    using System;

    /// <summary>
    /// Describes a class to the user.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DescriptionAttribute : Attribute
    {
        public DescriptionAttribute(string description) { Description = description; }

        public string Description { get; }
    }
}
