/*
 * An empty, sealed, internal attribute with no members or usage limits.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
