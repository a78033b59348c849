// Stand-in for Unity's Burst package: the compiler attribute is kept and the code runs as plain .NET.
using System;

namespace Unity.Burst
{
    /// <summary>Marks code for the Burst compiler; the stand-in runs it as it is.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
    public sealed class BurstCompileAttribute : Attribute { }
}

namespace Unity.Burst.Intrinsics
{
    /// <summary>Nothing of this namespace is called; this type lets a file's import of it stand.</summary>
    public static class NamespaceMarker { }
}

namespace Unity.Jobs
{
    /// <summary>A scheduled job; the stand-in runs jobs when they are scheduled, so a handle has nothing to wait for.</summary>
    public struct JobHandle { }
}
