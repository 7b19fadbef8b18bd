// Stand-in for the game (Verse): cell math, random numbers, translation, logging and small helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Verse
{
    public struct IntVec2
    {
        public int x, z;
        public IntVec2(int x, int z) { this.x = x; this.z = z; }
        public override string ToString() => $"({x}, {z})";
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public static IntVec3 Zero => new IntVec3(0, 0, 0);
        public bool IsValid => y >= 0;
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 o) => this == o;
        public override bool Equals(object obj) => obj is IntVec3 o && this == o;
        public override int GetHashCode() => (x * 397 ^ z) * 31 + y;
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        public int DistanceToSquared(IntVec3 o) => (x - o.x) * (x - o.x) + (z - o.z) * (z - o.z);
        public override string ToString() => $"({x}, {y}, {z})";
        public static IntVec3 FromString(string s)
        {
            int[] p = s.Trim('(', ')', ' ').Split(',').Select(v => int.Parse(v.Trim())).ToArray();
            return new IntVec3(p[0], p[1], p[2]);
        }
    }

    public struct Rot4 : IEquatable<Rot4>
    {
        public byte rotInt;
        public Rot4(int r) { rotInt = (byte)(((r % 4) + 4) % 4); }
        public static Rot4 North => new Rot4(0);
        public static Rot4 East => new Rot4(1);
        public static Rot4 South => new Rot4(2);
        public static Rot4 West => new Rot4(3);
        public bool IsHorizontal => rotInt == 1 || rotInt == 3;
        public Rot4 Opposite => new Rot4(rotInt + 2);
        public static bool operator ==(Rot4 a, Rot4 b) => a.rotInt == b.rotInt;
        public static bool operator !=(Rot4 a, Rot4 b) => a.rotInt != b.rotInt;
        public bool Equals(Rot4 o) => this == o;
        public override bool Equals(object obj) => obj is Rot4 o && this == o;
        public override int GetHashCode() => rotInt;
        public override string ToString() => new[] { "North", "East", "South", "West" }[rotInt];

        /// <summary>Turns an offset given for a north-facing thing to this rotation.</summary>
        public IntVec3 Rotate(IntVec3 v)
        {
            switch (rotInt)
            {
                case 1: return new IntVec3(v.z, v.y, -v.x);
                case 2: return new IntVec3(-v.x, v.y, -v.z);
                case 3: return new IntVec3(-v.z, v.y, v.x);
                default: return v;
            }
        }
    }

    public struct CellRect : IEnumerable<IntVec3>
    {
        public int minX, minZ, maxX, maxZ;
        public CellRect(int minX, int minZ, int width, int height)
        {
            this.minX = minX; this.minZ = minZ; maxX = minX + width - 1; maxZ = minZ + height - 1;
        }
        public int Width => maxX - minX + 1;
        public int Height => maxZ - minZ + 1;
        public static CellRect CenteredOn(IntVec3 c, int width, int height) =>
            new CellRect(c.x - width / 2, c.z - height / 2, width, height);
        public bool Contains(IntVec3 c) => c.x >= minX && c.x <= maxX && c.z >= minZ && c.z <= maxZ;
        public IEnumerable<IntVec3> Cells
        {
            get
            {
                for (int z = minZ; z <= maxZ; z++)
                    for (int x = minX; x <= maxX; x++)
                        yield return new IntVec3(x, 0, z);
            }
        }
        public IEnumerator<IntVec3> GetEnumerator() => Cells.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => $"({minX},{minZ})-({maxX},{maxZ})";
    }

    public static class GenAdj
    {
        /// <summary>
        /// The cells a thing of this size covers at center and rotation. Even sizes lean toward
        /// the positive side, so a 2x2 at (10,10) covers (10..11, 10..11).
        /// </summary>
        public static CellRect OccupiedRect(IntVec3 center, Rot4 rot, IntVec2 size)
        {
            int w = rot.IsHorizontal ? size.z : size.x;
            int h = rot.IsHorizontal ? size.x : size.z;
            int minX = center.x - (w - 1) / 2;
            int minZ = center.z - (h - 1) / 2;
            return new CellRect(minX, minZ, w, h);
        }

        public static IEnumerable<IntVec3> CardinalNeighbours(IntVec3 c)
        {
            yield return new IntVec3(c.x + 1, c.y, c.z);
            yield return new IntVec3(c.x - 1, c.y, c.z);
            yield return new IntVec3(c.x, c.y, c.z + 1);
            yield return new IntVec3(c.x, c.y, c.z - 1);
        }
    }

    public static class GenRadial
    {
        /// <summary>Cells within radius of center, nearest first; the center only when asked.</summary>
        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
        {
            int r = (int)Math.Ceiling(radius);
            var cells = new List<IntVec3>();
            for (int dx = -r; dx <= r; dx++)
                for (int dz = -r; dz <= r; dz++)
                {
                    if (dx * dx + dz * dz > radius * radius) continue;
                    if (!useCenter && dx == 0 && dz == 0) continue;
                    cells.Add(new IntVec3(center.x + dx, 0, center.z + dz));
                }
            return cells.OrderBy(c => c.DistanceToSquared(center));
        }
    }

    public static class Rand
    {
        private static System.Random rng = new System.Random(1);
        public static int Seed { set => rng = new System.Random(value); }
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static int RangeInclusive(int min, int max) => rng.Next(min, max + 1);
    }

    public struct NamedArgument
    {
        public object arg;
        public string label;
        public NamedArgument(object arg, string label) { this.arg = arg; this.label = label; }
        public static implicit operator NamedArgument(int v) => new NamedArgument(v, null);
        public static implicit operator NamedArgument(float v) => new NamedArgument(v, null);
        public static implicit operator NamedArgument(string v) => new NamedArgument(v, null);
        public static implicit operator NamedArgument(TaggedString v) => new NamedArgument(v.RawText, null);
        public override string ToString() => arg?.ToString() ?? "";
    }

    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        public string RawText => text ?? "";
        public static implicit operator string(TaggedString s) => s.RawText;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public static TaggedString operator +(TaggedString a, string b) => new TaggedString(a.RawText + b);
        public static TaggedString operator +(string a, TaggedString b) => new TaggedString(a + b.RawText);
        public static TaggedString operator +(TaggedString a, TaggedString b) => new TaggedString(a.RawText + b.RawText);
        public override string ToString() => RawText;
    }

    /// <summary>Keyed strings of the active language, loaded from each part's Languages/English/Keyed.</summary>
    public static class LanguageDatabase
    {
        public static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        public static void LoadKeyed(string folder)
        {
            if (!System.IO.Directory.Exists(folder)) return;
            foreach (string file in System.IO.Directory.GetFiles(folder, "*.xml", System.IO.SearchOption.AllDirectories))
            {
                var doc = new System.Xml.XmlDocument();
                doc.Load(file);
                foreach (System.Xml.XmlNode n in doc.DocumentElement.ChildNodes)
                    if (n.NodeType == System.Xml.XmlNodeType.Element)
                        keyed[n.Name] = n.InnerText;
            }
        }
    }

    public static class Translator
    {
        /// <summary>Untranslated keys come back as the key itself, as the game shows them.</summary>
        public static TaggedString Translate(this string key)
        {
            return LanguageDatabase.keyed.TryGetValue(key, out string v) ? v : key;
        }

        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            string s = Translate(key);
            for (int i = 0; i < args.Length; i++)
                s = s.Replace("{" + i + "}", args[i].ToString());
            return s;
        }

        public static bool CanTranslate(this string key) => LanguageDatabase.keyed.ContainsKey(key);
    }

    public static class Log
    {
        public static readonly List<string> messages = new List<string>();
        public static void Message(string text) { messages.Add(text); }
        public static void Warning(string text) { messages.Add("Warning: " + text); }
        public static void Error(string text) { messages.Add("Error: " + text); }
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
        public static bool NullOrEmpty<T>(this ICollection<T> list) => list == null || list.Count == 0;
        public static void AppendLineIfNotEmpty(this StringBuilder sb) { if (sb.Length > 0) sb.AppendLine(); }
        public static string ToStringPercent(this float f) => Math.Round(f * 100f) + "%";
        public static string ToStringTemperature(this float celsius, string format = "F1") => celsius.ToString(format) + "C";
        public static string CapitalizeFirst(this string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);
        public static T RandomElement<T>(this IList<T> list) => list[Rand.Range(0, list.Count)];
    }
}
