/*
 * A module-level attribute holding one integer version, set by its constructor. It is allowed once
 * per module and is not inherited.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(Int32 version) { Version = version; }
    }
}
