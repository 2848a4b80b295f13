// Plain stand-in for the game's Mafi assembly (core values, collections, log, dependency
// resolver, localization). Only what the mod, the example and the tests use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Mafi
{
    public struct Option<T> where T : class
    {
        public static readonly Option<T> None = default;
        private readonly T m_value;

        public Option(T value) { m_value = value; }

        public bool HasValue => m_value != null;
        public bool IsNone => m_value == null;
        public T Value => m_value ?? throw new InvalidOperationException("Option has no value.");

        public static implicit operator Option<T>(T value) => new Option<T>(value);
    }

    public struct Pair<T1, T2>
    {
        public readonly T1 First;
        public readonly T2 Second;

        public Pair(T1 first, T2 second) { First = first; Second = second; }
    }

    public readonly struct ThicknessTilesI : IEquatable<ThicknessTilesI>
    {
        public static readonly ThicknessTilesI Zero = new ThicknessTilesI(0);
        public static readonly ThicknessTilesI One = new ThicknessTilesI(1);
        public readonly int Value;

        public ThicknessTilesI(int value) { Value = value; }

        public ThicknessTilesI Max(ThicknessTilesI other) => Value >= other.Value ? this : other;
        public static ThicknessTilesI operator -(ThicknessTilesI a, ThicknessTilesI b) => new ThicknessTilesI(a.Value - b.Value);
        public static bool operator ==(ThicknessTilesI a, ThicknessTilesI b) => a.Value == b.Value;
        public static bool operator !=(ThicknessTilesI a, ThicknessTilesI b) => a.Value != b.Value;
        public static bool operator <(ThicknessTilesI a, ThicknessTilesI b) => a.Value < b.Value;
        public static bool operator >(ThicknessTilesI a, ThicknessTilesI b) => a.Value > b.Value;
        public static bool operator <=(ThicknessTilesI a, ThicknessTilesI b) => a.Value <= b.Value;
        public static bool operator >=(ThicknessTilesI a, ThicknessTilesI b) => a.Value >= b.Value;
        public bool Equals(ThicknessTilesI other) => Value == other.Value;
        public override bool Equals(object obj) => obj is ThicknessTilesI other && Equals(other);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public readonly struct ThicknessTilesF
    {
        public readonly float Value;

        public ThicknessTilesF(float value) { Value = value; }
    }

    public readonly struct ThicknessIRange
    {
        public readonly ThicknessTilesI From;
        public readonly ThicknessTilesI To;

        public ThicknessIRange(ThicknessTilesI from, ThicknessTilesI to) { From = from; To = to; }
    }

    /// <summary>An absolute height in tiles. Plain ints convert to it, not back.</summary>
    public readonly struct HeightTilesI : IEquatable<HeightTilesI>
    {
        public readonly int Value;

        public HeightTilesI(int value) { Value = value; }

        public static implicit operator HeightTilesI(int value) => new HeightTilesI(value);
        public static bool operator ==(HeightTilesI a, HeightTilesI b) => a.Value == b.Value;
        public static bool operator !=(HeightTilesI a, HeightTilesI b) => a.Value != b.Value;
        public static bool operator <(HeightTilesI a, HeightTilesI b) => a.Value < b.Value;
        public static bool operator >(HeightTilesI a, HeightTilesI b) => a.Value > b.Value;
        public static bool operator <=(HeightTilesI a, HeightTilesI b) => a.Value <= b.Value;
        public static bool operator >=(HeightTilesI a, HeightTilesI b) => a.Value >= b.Value;
        public bool Equals(HeightTilesI other) => Value == other.Value;
        public override bool Equals(object obj) => obj is HeightTilesI other && Equals(other);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public readonly struct RelTile2i
    {
        public readonly int X;
        public readonly int Y;

        public RelTile2i(int x, int y) { X = x; Y = y; }
    }

    public readonly struct RelTile3i
    {
        public readonly int X;
        public readonly int Y;
        public readonly int Z;

        public RelTile3i(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    public readonly struct Tile2i : IEquatable<Tile2i>
    {
        public readonly int X;
        public readonly int Y;

        public Tile2i(int x, int y) { X = x; Y = y; }

        public Numerics.Vector2f Vector2f => new Numerics.Vector2f(Fix32.FromInt(X), Fix32.FromInt(Y));

        public static Tile2i operator +(Tile2i a, RelTile2i b) => new Tile2i(a.X + b.X, a.Y + b.Y);
        public static bool operator ==(Tile2i a, Tile2i b) => a.Equals(b);
        public static bool operator !=(Tile2i a, Tile2i b) => !a.Equals(b);
        public bool Equals(Tile2i other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Tile2i other && Equals(other);
        public override int GetHashCode() => X * 73856093 ^ Y * 19349663;
        public override string ToString() => $"[{X}, {Y}]";
    }

    public readonly struct Tile3i : IEquatable<Tile3i>
    {
        public readonly int X;
        public readonly int Y;
        public readonly int Height;

        public Tile3i(int x, int y, int height) { X = x; Y = y; Height = height; }

        public Tile2i Xy => new Tile2i(X, Y);

        public static bool operator ==(Tile3i a, Tile3i b) => a.Equals(b);
        public static bool operator !=(Tile3i a, Tile3i b) => !a.Equals(b);
        public bool Equals(Tile3i other) => X == other.X && Y == other.Y && Height == other.Height;
        public override bool Equals(object obj) => obj is Tile3i other && Equals(other);
        public override int GetHashCode() => Xy.GetHashCode() * 31 + Height;
        public override string ToString() => $"[{X}, {Y}, {Height}]";
    }

    public readonly struct Tile2iIndex
    {
        public readonly int Value;

        public Tile2iIndex(int value) { Value = value; }
    }

    /// <summary>Fixed-point number with 16 fractional bits.</summary>
    public readonly struct Fix32
    {
        public readonly long Raw;

        private Fix32(long raw) { Raw = raw; }

        public static Fix32 FromInt(int value) => new Fix32((long)value << 16);
        public static Fix32 FromFraction(long numerator, long denominator) => new Fix32((numerator << 16) / denominator);
        public static Fix32 operator +(Fix32 a, Fix32 b) => new Fix32(a.Raw + b.Raw);
    }

    public readonly struct ColorRgba
    {
        public static readonly ColorRgba Cyan = new ColorRgba(0, 255, 255, 255);
        public readonly byte R;
        public readonly byte G;
        public readonly byte B;
        public readonly byte A;

        public ColorRgba(byte r, byte g, byte b, byte a) { R = r; G = g; B = b; A = a; }

        public uint Rgba => (uint)(R << 24 | G << 16 | B << 8 | A);
        public bool IsEmpty => Rgba == 0;
    }

    public readonly struct VersionSlim
    {
    }

    /// <summary>
    /// In this stub every message stays in memory in Lines, as "LEVEL: message", so the host can
    /// print them; the game's Log has no such list and writes to its log instead.
    /// </summary>
    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();

        public static void Info(string message) => Write("INFO", message);
        public static void Warning(string message) => Write("WARNING", message);
        public static void Error(string message) => Write("ERROR", message);

        private static void Write(string level, string message)
        {
            lock (Lines)
                Lines.Add(level + ": " + message);
        }
    }

    /// <summary>
    /// This stub's builder has no members, unlike the game's builder, which takes dependency
    /// registrations. Here services are registered straight on DependencyResolver, as GameWorld's
    /// constructor does, so whatever a mod does in RegisterDependencies reaches nothing.
    /// </summary>
    public sealed class DependencyResolverBuilder
    {
    }

    /// <summary>Holds the game's services by type, and the model factories keyed by what they
    /// make.</summary>
    public sealed class DependencyResolver
    {
        private readonly Dictionary<Type, object> m_services = new Dictionary<Type, object>();
        private readonly Dictionary<Type, Func<object, object>> m_factories = new Dictionary<Type, Func<object, object>>();

        public void Register<T>(T service) where T : class => m_services[typeof(T)] = service;

        public void RegisterFactory<T>(Func<object, T> factory) where T : class => m_factories[typeof(T)] = arg => factory(arg);

        public T Resolve<T>() where T : class
        {
            if (m_services.TryGetValue(typeof(T), out object service))
                return (T)service;
            throw new InvalidOperationException("Dependency not registered: " + typeof(T).FullName);
        }

        public T InvokeFactoryHierarchy<T>(object argument) where T : class
        {
            if (m_factories.TryGetValue(typeof(T), out Func<object, object> factory))
                return (T)factory(argument);
            throw new InvalidOperationException("No factory for " + typeof(T).FullName);
        }
    }
}

namespace Mafi.Numerics
{
    public readonly struct Vector2f
    {
        public readonly Fix32 X;
        public readonly Fix32 Y;

        public Vector2f(Fix32 x, Fix32 y) { X = x; Y = y; }

        public static Vector2f operator +(Vector2f a, Vector2f b) => new Vector2f(a.X + b.X, a.Y + b.Y);
    }

    public sealed class Polygon2fMutable
    {
        public readonly List<Vector2f> Vertices = new List<Vector2f>();

        public Polygon2fMutable(params Vector2f[] vertices) { Vertices.AddRange(vertices); }

        /// <summary>Even-odd rule: a ray to the right crosses the edges an odd number of times.</summary>
        public bool Contains(Vector2f point)
        {
            bool inside = false;
            for (int i = 0, j = Vertices.Count - 1; i < Vertices.Count; j = i++)
            {
                Vector2f a = Vertices[i];
                Vector2f b = Vertices[j];
                if ((a.Y.Raw > point.Y.Raw) == (b.Y.Raw > point.Y.Raw))
                    continue;
                // x of the edge at the point's y, compared without division.
                long lhs = (point.X.Raw - a.X.Raw) * (b.Y.Raw - a.Y.Raw);
                long rhs = (b.X.Raw - a.X.Raw) * (point.Y.Raw - a.Y.Raw);
                if (b.Y.Raw > a.Y.Raw ? lhs < rhs : lhs > rhs)
                    inside = !inside;
            }
            return inside;
        }
    }
}

namespace Mafi.Collections
{
    public interface IIndexable<out T>
    {
        int Count { get; }
        T this[int index] { get; }
    }

    public sealed class Lyst<T> : IIndexable<T>, IEnumerable<T>
    {
        private readonly List<T> m_items = new List<T>();

        public Lyst() { }
        public Lyst(IEnumerable<T> items) { m_items.AddRange(items); }

        public int Count => m_items.Count;
        public T this[int index] => m_items[index];
        public void Add(T item) => m_items.Add(item);
        public void Clear() => m_items.Clear();
        public IEnumerator<T> GetEnumerator() => m_items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Dict<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}

namespace Mafi.Collections.ImmutableCollections
{
    public readonly struct ImmutableArray<T> : IEnumerable<T>
    {
        public static readonly ImmutableArray<T> Empty = new ImmutableArray<T>(new T[0]);
        private readonly T[] m_items;

        private ImmutableArray(T[] items) { m_items = items; }

        public static ImmutableArray<T> Create(params T[] items) => new ImmutableArray<T>((T[])items.Clone());
        public static ImmutableArray<T> From(IEnumerable<T> items) => new ImmutableArray<T>(items.ToArray());

        public int Length => m_items?.Length ?? 0;
        public T this[int index] => m_items[index];
        public ImmutableArray<T> GetRange(int start, int count) => new ImmutableArray<T>(m_items.Skip(start).Take(count).ToArray());
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_items ?? new T[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Mafi.Collections.ReadonlyCollections
{
    public readonly struct ReadOnlyArray<T>
    {
        private readonly T[] m_items;

        public ReadOnlyArray(T[] items) { m_items = items; }

        public int Length => m_items?.Length ?? 0;
        public T this[int index] => m_items[index];
    }
}

namespace Mafi.Localization
{
    public readonly struct LocStrFormatted
    {
        public readonly string Value;

        public LocStrFormatted(string value) { Value = value; }
    }

    public readonly struct LocStr
    {
        public readonly string Id;
        public readonly string TranslatedString;

        public LocStr(string id, string translatedString) { Id = id; TranslatedString = translatedString; }

        public LocStrFormatted AsFormatted => new LocStrFormatted(TranslatedString);
    }

    public sealed class LangInfo
    {
        public readonly string FileName;

        public LangInfo(string fileName) { FileName = fileName; }
    }

    /// <summary>The game's current language: its language file and culture, set by the host.</summary>
    public static class LocalizationManager
    {
        public static LangInfo CurrentLangInfo { get; set; } = new LangInfo("en.json");
        public static CultureInfo CurrentCultureInfo { get; set; } = CultureInfo.InvariantCulture;
    }
}
