using System;
using System.Diagnostics.CodeAnalysis;

namespace N.SourceGenerators.UnionTypes;

/// <summary>
/// Attribute for providing a converter type source generation automatically
/// when the [UnionType] attribute is used to specify to what type the union
/// must be coerced into.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false, AllowMultiple = true)]
[ExcludeFromCodeCoverage]
internal sealed class UnionConverterFromAttribute : Attribute
{
    /// <summary>
    /// Type to provide methods for converting to and from the unions known types.
    /// </summary>
    public Type FromType { get; }

    /// <param name="fromType">Type to provide methods for converting to and from the unions known types.</param>
    public UnionConverterFromAttribute(Type fromType)
    {
        // Stored without a null check. AllowMultiple means a type declares several source types
        // with one attribute each.
        FromType = fromType;
    }
}
