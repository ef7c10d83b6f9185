// Stand-in for Unity.Burst's attributes: [BurstCompile] marks a job for Burst's compiler, [BurstDiscard] a method
// that Burst code leaves out. Without the compiler they mark only: the job runs as managed code, the method runs.
using System;

namespace Unity.Burst
{
    public enum FloatMode { Default = 0, Strict = 1, Deterministic = 2, Fast = 3 }

    public enum FloatPrecision { Standard = 0, High = 1, Medium = 2, Low = 3 }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute
    {
        public FloatMode FloatMode { get; set; }
        public FloatPrecision FloatPrecision { get; set; }
        public bool CompileSynchronously { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class BurstDiscardAttribute : Attribute
    {
    }
}
