/*
 * Defines the nullable attribute inside the project, sealed and marked Embedded. It applies to
 * classes, members, parameters, return values and generic parameters, at most once per target, and
 * is not inherited.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Property |
        AttributeTargets.Field |
        AttributeTargets.Event |
        AttributeTargets.Parameter |
        AttributeTargets.ReturnValue |
        AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    [Microsoft.CodeAnalysis.Embedded]
    internal sealed partial class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// Wraps the single flag in a one-element array, giving the field the same shape as the
        /// array constructor does.
        /// </summary>
        public NullableAttribute(byte flag) => NullableFlags = new byte[] { flag };

        public NullableAttribute(byte[] flags) => NullableFlags = flags;
    }
}
