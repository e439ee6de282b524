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
internal sealed class UnionConverterToAttribute : Attribute
{
    /// <summary>
    /// Type to provide methods for converting from the unions known types, to the type denoted.
    /// </summary>
    public Type ToType { get; }

    /// <param name="toType">Type to provide methods for converting from the unions known types, to the type denoted.</param>
    public UnionConverterToAttribute(Type toType)
    {
        // Stored without a null check. AllowMultiple means a type declares several target types
        // with one attribute each.
        ToType = toType;
    }
}
