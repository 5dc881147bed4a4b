using System.Text;
using System.Xml;

namespace VelroTia.Services.Sadp;

/// <summary>
/// One SADP datagram, parsed leniently. SADP is written by a dozen firmware vendors and the
/// tag set is not uniform, so the parser keeps every field it sees and looks facts up by
/// alias (see <see cref="Get"/>) instead of binding to one canonical schema.
/// </summary>
public sealed class SadpMessage
{
    public const string GroupAddress = "239.255.255.250";
    public const int Port = 37020;

    public const string KindProbeMatch = "ProbeMatch";
    public const string KindProbe = "Probe";
    public const string KindUnknown = "Unknown";

    /// <summary>Root element name, normalised for the known kinds.</summary>
    public string Kind { get; private set; } = KindUnknown;
    /// <summary>
    /// Keys are dotted element paths below the root, e.g. ProbeMatch &gt; DeviceInfo &gt;
    /// IPv4Address becomes "DeviceInfo.IPv4Address". Order keeps first-seen key order.
    /// </summary>
    public Dictionary<string, string> Fields { get; } = new();
    public List<string> Order { get; } = new();
    public string Raw { get; private set; } = "";

    public static string NewUuid() => Guid.NewGuid().ToString("D");

    /// <summary>
    /// A spec-style inquiry. Types/inquiry is the token the vendor documents.
    /// </summary>
    public static byte[] BuildInquiry(string uuid)
    {
        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n");
        sb.Append("<Probe>\r\n");
        sb.Append("<Uuid>").Append(uuid).Append("</Uuid>\r\n");
        sb.Append("<Types>inquiry</Types>\r\n");
        sb.Append("</Probe>\r\n");
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    public static SadpMessage? TryParse(byte[] data) => TryParse(Encoding.UTF8.GetString(data));

    public static SadpMessage? TryParse(string text)
    {
        // Decoding keeps a leading byte order mark as U+FEFF, which the reader would reject before
        // the declaration.
        var raw = (text ?? "").Trim().TrimStart('\uFEFF');
        if (raw.Length == 0)
            return null;

        var msg = new SadpMessage { Raw = raw };

        // SADP packets are not reliably namespaced, and some vendors emit stray bytes.
        // Walk tokens instead of deserialising; a hard parse error keeps whatever was read
        // before it, so a device is not discarded for a formatting quirk.
        var path = new List<string>();
        var textStack = new Stack<StringBuilder>();
        var depth = 0;                                     // depth 0 is outside <Probe>/<ProbeMatch>

        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            CheckCharacters = false,
        };

        try
        {
            using var reader = XmlReader.Create(new StringReader(raw), settings);
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        // Read before anything else, because an empty element like <X/> produces
                        // no EndElement node and is closed right here.
                        var empty = reader.IsEmptyElement;
                        depth++;
                        if (depth == 1)
                        {
                            // The root name is not pushed onto the path, so field keys start below
                            // it.
                            msg.Kind = NormalizeKind(reader.LocalName);
                        }
                        else
                        {
                            path.Add(reader.LocalName);
                            textStack.Push(new StringBuilder());
                        }
                        if (empty)
                            EndElement(msg, path, textStack, ref depth);
                        break;

                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        // Text directly under the root is ignored.
                        if (depth > 1 && textStack.Count > 0)
                            textStack.Peek().Append(reader.Value);
                        break;

                    case XmlNodeType.EndElement:
                        EndElement(msg, path, textStack, ref depth);
                        break;
                }
            }
        }
        catch (XmlException)
        {
            // Fields read before the error are kept. If none were read, the message is dropped.
            return msg.Fields.Count > 0 ? msg : null;
        }

        // Null only when both the root is unknown and no fields were read. A known root with no
        // fields is still returned.
        return msg.Kind is not (KindProbeMatch or KindProbe) && msg.Fields.Count == 0 ? null : msg;
    }

    private static void EndElement(SadpMessage msg, List<string> path, Stack<StringBuilder> textStack, ref int depth)
    {
        if (depth > 1 && path.Count > 0)
        {
            var name = string.Join(".", path);
            var text = textStack.Count > 0 ? textStack.Pop().ToString().Trim() : "";
            // An empty repeat does not overwrite an earlier non-empty value for the same path. A
            // non-empty repeat replaces it, so the last value wins.
            if (text.Length > 0 || !msg.Fields.ContainsKey(name))
            {
                if (!msg.Fields.ContainsKey(name))
                    msg.Order.Add(name);
                msg.Fields[name] = text;
            }
            path.RemoveAt(path.Count - 1);
        }
        depth--;
    }

    /// <summary>Maps the root element name to a known kind, case-insensitively.</summary>
    private static string NormalizeKind(string local) => local.ToLowerInvariant() switch
    {
        "probematch" => KindProbeMatch,
        "probe" => KindProbe,
        _ => local,
    };

    /// <summary>
    /// Field lookup by alias, first non-empty match wins. Real firmware is inconsistent
    /// about casing and about omitting fields entirely.
    /// </summary>
    public string Get(params string[] names)
    {
        // The exact-case pass runs first, so an exact spelling beats a differently cased key.
        foreach (var n in names)
        {
            if (Fields.TryGetValue(n, out var v) && v.Length > 0)
                return v;
        }
        foreach (var n in names)
        {
            var match = Fields.FirstOrDefault(kv =>
                kv.Key.Equals(n, StringComparison.OrdinalIgnoreCase) && kv.Value.Length > 0);
            // The default pair has a null Key when nothing matched.
            if (match.Key != null)
                return match.Value;
        }
        return "";
    }
}
