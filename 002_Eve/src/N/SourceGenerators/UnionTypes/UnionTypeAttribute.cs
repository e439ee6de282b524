using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace N.SourceGenerators.UnionTypes;

/// <summary>
/// Attribute for type inclusion into a union.
/// Must be repeated for each type specified in the union type.
/// Union types must have their partial constructors implemented.
/// </summary>
/// <param name="type">The type to include to the union type.</param>
/// <param name="alias">The alias to use when processing type discrimators for type segmentation.</param>
/// <param name="order">The hint to the source generator to set the order of instances checked against known types when choosing the inline converter to work with. This is used to ensure that dependant converter types (quick and dirty inheritance) are ordered correctly.</param>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false, AllowMultiple = true)]
[ExcludeFromCodeCoverage]
internal sealed class UnionTypeAttribute : Attribute
{
    /// <summary>
    /// The hint to the source generator to set the order of instances instances checked against known types when choosing the inline converter to work with. This is used to ensure that dependant converter types (quick and dirty inheritance) are ordered correctly.
    /// </summary>
    public int Order { get; }

    /// <summary>
    /// The type to include to the union type.
    /// </summary>
    public Type Type { get; }

    /// <summary>
    /// The alias to use when processing type discrimators for type segmentation.
    /// Defaults to the type name.
    /// </summary>
    public string? Alias { get; }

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

    /// <inheitdoc cref="UnionTypeAttribute" />
    public UnionTypeAttribute(Type type, string? alias = default, [CallerLineNumber] int order = default)
    {
        // Type is stored without a null check. Checking it is left to the generator.
        Type = type;
        Alias = alias;
        // The [CallerLineNumber] default makes Order the source line of the attribute usage.
        // Stacked attributes on lines 10 and 11 get Order 10 and 11 unless an order is passed.
        // Reordering those lines therefore changes the order in which converters are checked.
        Order = order;
    }
}
