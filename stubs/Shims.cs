// Stand-ins for the few .NET 8 APIs that the app calls and that neither net48 nor Polyfill provides.
using System.Runtime.CompilerServices;

namespace System.Text
{
    /// <summary>A Unicode scalar value, as .NET Core's Rune: only what the app calls.</summary>
    internal readonly struct Rune(int value)
    {
        public int Value { get; } = value;
        public int Utf8SequenceLength => Value < 0x80 ? 1 : Value < 0x800 ? 2 : Value < 0x10000 ? 3 : 4;
        public override string ToString() => char.ConvertFromUtf32(Value);
    }
}

namespace System.Collections.Generic
{
    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        public static ReferenceEqualityComparer Instance { get; } = new();
        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        public int GetHashCode(object? value) => RuntimeHelpers.GetHashCode(value!);
    }
}

internal static class Shims
{
    public static IEnumerable<System.Text.Rune> EnumerateRunes(this string value)
    {
        for (int i = 0; i < value.Length; i++)
        {
            int scalar = char.IsSurrogatePair(value, i) ? char.ConvertToUtf32(value[i], value[++i]) : char.IsSurrogate(value[i]) ? 0xFFFD : value[i];
            yield return new System.Text.Rune(scalar);
        }
    }

    public static Span<T> AsSpan<T>(this T[] array, Index start) => new(array, start.GetOffset(array.Length), array.Length - start.GetOffset(array.Length));

    extension(Math)
    {
        public static double Log2(double value) => Math.Log(value, 2);
    }
}
