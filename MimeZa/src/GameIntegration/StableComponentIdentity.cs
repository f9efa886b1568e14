using System;
using System.Globalization;

namespace MimeZa.GameIntegration;

/// <summary>
/// Encodes the native component type and the zero-based ordinal of a component
/// among the components of that type on its GameObject.
/// </summary>
public static class StableComponentIdentity
{
    /// <summary>
    /// The type name is escaped so that '#', '/' and brackets inside it cannot be confused with the
    /// separators. Ordinal 2 gives "#Name[2]".
    /// </summary>
    public static string Suffix(string fullNativeTypeName, int sameTypeOrdinal)
    {
        if (string.IsNullOrWhiteSpace(fullNativeTypeName))
            throw new ArgumentException("A full native component type is required.", nameof(fullNativeTypeName));
        if (sameTypeOrdinal < 0) throw new ArgumentOutOfRangeException(nameof(sameTypeOrdinal));
        return "#" + Uri.EscapeDataString(fullNativeTypeName) + "[" +
               sameTypeOrdinal.ToString(CultureInfo.InvariantCulture) + "]";
    }
}
