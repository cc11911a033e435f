/*
 * Defines the nullable context attribute locally, sealed and marked Embedded, with one byte Flag
 * set by its constructor. It applies once to classes, structs, methods, interfaces or delegates
 * and is not inherited. Unused-field warning 169 is silenced for this file.
 */
#pragma warning disable 169

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Struct |
        AttributeTargets.Method |
        AttributeTargets.Interface |
        AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte flag) => Flag = flag;
    }
}
