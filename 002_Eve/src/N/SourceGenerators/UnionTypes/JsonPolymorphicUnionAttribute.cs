using System;
using System.Diagnostics.CodeAnalysis;

namespace N.SourceGenerators.UnionTypes;

/// <summary>
/// Attribute for marking a generated union type to be deserializable using System.Text.Json
/// see <c>JsonPolymorphicAttribute</c> for how this type should be configured.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false, AllowMultiple = false)]
[ExcludeFromCodeCoverage]
internal sealed class JsonPolymorphicUnionAttribute : Attribute
{
    /// <summary>
    /// Name of the discriminator property to be used.
    /// </summary>
    public string? TypeDiscriminatorPropertyName { get; set; }
}
