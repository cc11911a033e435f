/*
 * A marker attribute with no members; the nullable attributes in this program carry it.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute
    {
        public EmbeddedAttribute()
        { }
    }
}
