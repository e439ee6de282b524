using System;
using System.Diagnostics.CodeAnalysis;

namespace N.SourceGenerators.UnionTypes;

/// <summary>
/// Attribute for providing a converter type source generation automatically
/// when the [UnionType] attribute is used.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
[ExcludeFromCodeCoverage]
internal sealed class UnionConverterAttribute : Attribute
{
    /// <summary>
    /// Type of the input to the provided converter method.
    /// </summary>
    public Type FromType { get; }

    /// <summary>
    /// Type of the output from the provided converter method.
    /// </summary>
    public Type ToType { get; }

    /// <summary>
    /// Name of the method to convert. Defaults to ToString.
    /// </summary>
    public string? MethodName { get; }

    /// <param name="fromType">Type of the input to the provided converter method.</param>
    /// <param name="toType">Type of the output from the provided converter method.</param>
    /// <param name="methodName">Name of the method to convert. Defaults to ToString or FromString</param>
    public UnionConverterAttribute(Type fromType, Type toType, string? methodName = default)
    {
        // Nothing is validated here, and a null methodName is stored as given. Unlike the From/To
        // variants, this attribute is allowed on classes only, not structs.
        FromType = fromType;
        ToType = toType;
        MethodName = methodName;
    }
}
