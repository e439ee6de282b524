using System;
using System.Diagnostics.CodeAnalysis;

namespace N.SourceGenerators.UnionTypes;

/// <summary>
/// Attribute for replacement of generic type parameters with a specific type union.
/// </summary>
[AttributeUsage(AttributeTargets.GenericParameter, Inherited = false, AllowMultiple = false)]
[ExcludeFromCodeCoverage]
internal sealed class GenericUnionTypeAttribute : Attribute
{
    /// <summary>
    /// The alias to use when processing type discrimators for type segmentation.
    /// Defaults to the type name.
    /// </summary>
    public string? Alias { get; set; }

    /// <summary>
    /// When set to true, the type can be specified as a null value when used in a union type context.
    /// </summary>
    /// <remarks>
    /// NOTE: Only one union type can have this parameter set to true!
    /// </remarks>
    public bool AllowNull { get; set; }

    /// <summary>
    /// Discriminator for the type union to use if a generic type union
    /// are being used by the type (if known at compile time).
    /// </summary>
    public object? TypeDiscriminator { get; set; }
}
