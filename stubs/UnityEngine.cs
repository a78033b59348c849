// Stand-in for UnityEngine: the attribute and the base classes that the project uses. Not the engine.
using System;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>An inspector tooltip.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    /// <summary>
    /// A component of a game object. Enabling it calls its OnEnable message and disabling it OnDisable, as the engine does.
    /// </summary>
    public class MonoBehaviour
    {
        private bool m_Enabled;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) {
                    return;
                }
                m_Enabled = value;
                GetType().GetMethod(value ? "OnEnable" : "OnDisable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null)?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
        }
    }

    /// <summary>A data asset of the project.</summary>
    public class ScriptableObject { }
}
