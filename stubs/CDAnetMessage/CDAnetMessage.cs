// Stand-in for the CDAnet message library (namespace CDAnetMessage) that the ICD uses: it reads
// and writes CDAnet fixed-width text, versions 02 and 04. Its bound: full layouts for the
// messages of Version2 and Version4 and for the claim, predetermination and eligibility requests
// of both versions; every other transaction code the ICD routes reads its header fields (A-fields,
// B01, B02) and keeps the rest of the text as it stands. Only the members the ICD calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CDAnetMessage
{
    /// <summary>
    /// A CDAnet message read from its text. Field values are typed by the field's kind: a date is a
    /// DateTime (all zeros is null), a number an int, a dollar amount a decimal, anything else
    /// (A- and B-fields included) the text as it stands.
    /// </summary>
    public class CDAnetMessage
    {
        private List<Layout.Node> nodes = new List<Layout.Node>();

        protected internal CDAnetMessage()
        {
        }

        public string A03 => GetProperty("A03") as string;

        public string TransactionCode => GetProperty("A04") as string;

        public string B01 => GetProperty("B01") as string;

        public string B02 => GetProperty("B02") as string;

        public int ProvidersSequenceNumber
        {
            get => int.TryParse(GetProperty("A02") as string, out var value) ? value : 0;
            set => SetProperty("A02", value);
        }

        public int MessageLength
        {
            get => int.TryParse(GetProperty("A07") as string, out var value) ? value : 0;
            set => SetProperty("A07", value);
        }

        /// <summary>
        /// Never throws: text that does not read gives an InvalidTransaction.
        /// </summary>
        public static CDAnetMessage GetCDAnetMessageFromPayload(string payload)
        {
            try
            {
                if (payload != null && payload.Length >= 22)
                {
                    var entry = Layout.Find(payload.Substring(18, 2), payload.Substring(20, 2));
                    if (entry != null)
                    {
                        var message = entry.Create();
                        int position = 0;
                        if (Layout.Read(entry.Parts, payload, ref position, message.nodes))
                        {
                            if (position < payload.Length)
                                message.nodes.Add(new Layout.Node { Text = payload.Substring(position) });
                            return message;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return new InvalidTransaction(payload);
        }

        /// <summary>
        /// "F09" or "F09:2" for the second occurrence. A repeating field asked without an index gives
        /// a List&lt;object&gt;; a field the message does not hold gives null.
        /// </summary>
        public virtual object GetProperty(string fieldCode)
        {
            var matches = Find(fieldCode, out int index, out bool repeating);
            if (index > 0)
                return matches.Count >= index ? matches[index - 1].Value : null;
            if (repeating)
                return matches.Select(m => m.Value).ToList();
            return matches.Count > 0 ? matches[0].Value : null;
        }

        /// <summary>
        /// Writes the value to the field's width; a field the message does not hold is ignored.
        /// </summary>
        public virtual void SetProperty(string fieldCode, object value)
        {
            var matches = Find(fieldCode, out int index, out _);
            if (index > 0)
                matches = matches.Count >= index ? new List<Layout.Node> { matches[index - 1] } : new List<Layout.Node>();
            foreach (var node in matches.Where(n => n.Field != null))
                node.Text = node.Field.Format(value);
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            Layout.Write(nodes, text);
            return text.ToString();
        }

        /// <summary>
        /// Appends one occurrence to the group counted by countCode, raising the count and A07.
        /// </summary>
        protected void AddToGroup(string countCode, params object[] values)
        {
            var group = Layout.Flatten(nodes).FirstOrDefault(n => n.Group != null && n.Group.CountCode == countCode);
            if (group == null)
                return;
            var occurrence = group.Group.Fields.Select((field, i) => new Layout.Node { Field = field, Text = field.Format(values[i]) }).ToList();
            group.Occurrences.Add(occurrence);
            SetProperty(countCode, group.Occurrences.Count);
            MessageLength += occurrence.Sum(n => n.Text.Length);
        }

        private List<Layout.Node> Find(string fieldCode, out int index, out bool repeating)
        {
            index = 0;
            var parts = (fieldCode ?? "").Split(':');
            if (parts.Length > 1)
                int.TryParse(parts[1], out index);
            var code = parts[0].Trim().ToUpperInvariant();
            var found = new List<Layout.Node>();
            repeating = Layout.Collect(nodes, code, false, found);
            return found;
        }
    }

    /// <summary>
    /// Text that is not a CDAnet message this library reads; ToString gives the text back.
    /// </summary>
    public class InvalidTransaction : CDAnetMessage
    {
        private readonly string payload;

        public InvalidTransaction(string payload)
        {
            this.payload = payload;
        }

        public override object GetProperty(string fieldCode) => null;

        public override void SetProperty(string fieldCode, object value)
        {
        }

        public override string ToString() => payload;
    }

    /// <summary>
    /// Field layouts and the reading and writing of fixed-width text.
    /// </summary>
    internal static class Layout
    {
        internal enum Kind { Text, Digits, Number, Amount, Date, ShortDate }

        internal abstract class Part
        {
        }

        internal sealed class Field : Part
        {
            public Field(string code, int width, Kind kind)
            {
                Code = code;
                Width = width;
                Kind = kind;
            }

            public string Code { get; }
            public int Width { get; }
            public Kind Kind { get; }

            public bool Valid(string text)
            {
                switch (Kind)
                {
                    case Kind.Text:
                        return true;
                    case Kind.Date:
                    case Kind.ShortDate:
                        return text.All(char.IsDigit) && (text.All(c => c == '0') || Parse(text) != null);
                    default:
                        return text.All(c => c >= '0' && c <= '9');
                }
            }

            public object Parse(string text)
            {
                switch (Kind)
                {
                    case Kind.Number:
                        return int.Parse(text, CultureInfo.InvariantCulture);
                    case Kind.Amount:
                        return decimal.Parse(text, CultureInfo.InvariantCulture) / 100m;
                    case Kind.Date:
                    case Kind.ShortDate:
                        if (text.All(c => c == '0'))
                            return null;
                        return DateTime.TryParseExact(text, Kind == Kind.Date ? "yyyyMMdd" : "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                            ? (object)date : null;
                    default:
                        return text;
                }
            }

            public string Format(object value)
            {
                switch (Kind)
                {
                    case Kind.Digits:
                    case Kind.Number:
                        return Convert.ToInt64(value ?? 0, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture).PadLeft(Width, '0').Substring(0, Width);
                    case Kind.Amount:
                        return decimal.ToInt64(Convert.ToDecimal(value ?? 0m, CultureInfo.InvariantCulture) * 100m).ToString(CultureInfo.InvariantCulture).PadLeft(Width, '0').Substring(0, Width);
                    case Kind.Date:
                    case Kind.ShortDate:
                        var date = value == null ? DateTime.MinValue : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                        return date == DateTime.MinValue ? new string('0', Width) : date.ToString(Kind == Kind.Date ? "yyyyMMdd" : "yyMMdd", CultureInfo.InvariantCulture);
                    default:
                        var text = value?.ToString() ?? "";
                        return text.Length >= Width ? text.Substring(0, Width) : text.PadRight(Width, ' ');
                }
            }
        }

        /// <summary>
        /// Fields repeated as many times as the count field says.
        /// </summary>
        internal sealed class Group : Part
        {
            public Group(string countCode, params Field[] fields)
            {
                CountCode = countCode;
                Fields = fields;
            }

            public string CountCode { get; }
            public Field[] Fields { get; }
        }

        /// <summary>
        /// A whole message embedded in another, as long as the length field says.
        /// </summary>
        internal sealed class Embedded : Part
        {
            public Embedded(string code, string lengthCode)
            {
                Code = code;
                LengthCode = lengthCode;
            }

            public string Code { get; }
            public string LengthCode { get; }
        }

        /// <summary>
        /// The rest of the text, kept as it stands.
        /// </summary>
        internal sealed class Rest : Part
        {
        }

        /// <summary>
        /// A read part of a message: a field's text, a group's occurrences, an embedded message or
        /// text kept as it stands.
        /// </summary>
        internal sealed class Node
        {
            public Field Field;
            public string Text;
            public Group Group;
            public List<List<Node>> Occurrences;
            public Embedded Embedded;
            public CDAnetMessage Message;

            public object Value => Embedded != null ? Message : Field.Parse(Text);
        }

        internal sealed class Entry
        {
            public string Version;
            public string Code;
            public Func<CDAnetMessage> Create;
            public Part[] Parts;
        }

        private static readonly List<Entry> Entries = new List<Entry>();

        /// <summary>
        /// Adds a layout for each of the codes; runs of parts (arrays) are flattened into it.
        /// </summary>
        internal static void Add(string version, string codes, Func<CDAnetMessage> create, params object[] parts)
        {
            var flat = parts.SelectMany(Flat).ToArray();
            foreach (var code in codes.Split(' '))
                Entries.Add(new Entry { Version = version, Code = code, Create = create, Parts = flat });
        }

        private static IEnumerable<Part> Flat(object part) =>
            part is IEnumerable<object> run ? run.SelectMany(Flat) : new[] { (Part)part };

        internal static Entry Find(string version, string code)
        {
            EnsureLoaded();
            return Entries.FirstOrDefault(e => e.Version == version && e.Code == code);
        }

        private static bool loaded;

        private static void EnsureLoaded()
        {
            lock (Entries)
            {
                if (loaded)
                    return;
                Version2.Layouts.Load();
                Version4.Layouts.Load();
                loaded = true;
            }
        }

        internal static Field F(string code, int width, Kind kind = Kind.Text) => new Field(code, width, kind);

        internal static Field N(string code, int width) => new Field(code, width, Kind.Number);

        internal static Field D(string code, int width) => new Field(code, width, Kind.Amount);

        internal static Field Date(string code) => new Field(code, 8, Kind.Date);

        internal static Field ShortDate(string code) => new Field(code, 6, Kind.ShortDate);

        /// <summary>
        /// A numeric A- or B-field: digits only, its value the text as it stands.
        /// </summary>
        internal static Field Digits(string code, int width) => new Field(code, width, Kind.Digits);

        internal static bool Read(IEnumerable<Part> parts, string text, ref int position, List<Node> nodes)
        {
            foreach (var part in parts)
            {
                switch (part)
                {
                    case Field field:
                        if (position + field.Width > text.Length)
                            return false;
                        var value = text.Substring(position, field.Width);
                        if (!field.Valid(value))
                            return false;
                        nodes.Add(new Node { Field = field, Text = value });
                        position += field.Width;
                        break;
                    case Group group:
                        var count = Convert.ToInt32(Value(nodes, group.CountCode) ?? 0);
                        var node = new Node { Group = group, Occurrences = new List<List<Node>>() };
                        for (int i = 0; i < count; i++)
                        {
                            var occurrence = new List<Node>();
                            if (!Read(group.Fields, text, ref position, occurrence))
                                return false;
                            node.Occurrences.Add(occurrence);
                        }
                        nodes.Add(node);
                        break;
                    case Embedded embedded:
                        var length = Convert.ToInt32(Value(nodes, embedded.LengthCode) ?? 0);
                        if (length <= 0)
                            break;
                        if (position + length > text.Length)
                            return false;
                        var inner = CDAnetMessage.GetCDAnetMessageFromPayload(text.Substring(position, length));
                        nodes.Add(new Node { Embedded = embedded, Message = inner });
                        position += length;
                        break;
                    case Rest _:
                        nodes.Add(new Node { Text = text.Substring(position) });
                        position = text.Length;
                        break;
                }
            }
            return true;
        }

        private static object Value(List<Node> nodes, string code) =>
            nodes.LastOrDefault(n => n.Field?.Code == code)?.Value;

        internal static void Write(IEnumerable<Node> nodes, StringBuilder text)
        {
            foreach (var node in nodes)
            {
                if (node.Occurrences != null)
                    node.Occurrences.ForEach(o => Write(o, text));
                else if (node.Embedded != null)
                    text.Append(node.Message.ToString());
                else
                    text.Append(node.Text);
            }
        }

        internal static IEnumerable<Node> Flatten(IEnumerable<Node> nodes) =>
            nodes.SelectMany(n => n.Occurrences == null ? new[] { n } : new[] { n }.Concat(n.Occurrences.SelectMany(Flatten)));

        /// <summary>
        /// Collects the nodes of a field code, in order; returns whether the field repeats.
        /// </summary>
        internal static bool Collect(IEnumerable<Node> nodes, string code, bool inGroup, List<Node> found)
        {
            bool repeating = false;
            foreach (var node in nodes)
            {
                if (node.Occurrences != null)
                {
                    if (node.Group.Fields.Any(f => f.Code == code))
                        repeating = true;
                    foreach (var occurrence in node.Occurrences)
                        Collect(occurrence, code, true, found);
                }
                else if ((node.Field?.Code ?? node.Embedded?.Code) == code)
                {
                    found.Add(node);
                    repeating |= inGroup;
                }
            }
            return repeating;
        }
    }
}
