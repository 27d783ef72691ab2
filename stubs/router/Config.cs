// Stand-in for a Quatano router (QuatanoOS): the running-config tree that NDM command lines edit.
namespace GarroTra.Stubs.Router;

/// <summary>One running-config line; a block (interface, user, access-list …) has Children.</summary>
internal sealed class Node(string text, bool block = false)
{
    public string Text = text;
    public List<Node>? Children = block ? [] : null;
    public List<string> Words => Cfg.Split(Text);
}

internal static class Cfg
{
    // Setting key lengths by leading words (0 = several lines of this family may coexist);
    // anything else: 1 word for short lines, else all but the value at top level, 2 in blocks.
    static readonly (string[] P, int N)[] Keys = new[] {
        ("ip access-group", 3), ("wireguard peer", 3), ("ip dhcp client", 4), ("ip name-servers", 2), ("mac address", 2),
        ("ip http security-level", 3), ("ip telnet security-level", 3), ("ip ssh security-level", 3), ("crypto ike key", 4), ("l2tp-server static-ip", 3),
        ("ntp server", 0), ("ip name-server", 0), ("service", 0), ("ntp master", 0), ("opkg disk", 2),
        ("permit", 0), ("deny", 0), ("https upstream", 0), ("tls upstream", 0), ("tag", 0), ("allow-ips", 0), ("password", 1),
    }.Select(k => (k.Item1.Split(' '), k.Item2)).ToArray();

    /// <summary>Splits on blanks; a double-quoted part (with \" escapes) stays one token, quotes kept.</summary>
    public static List<string> Split(string line)
    {
        var list = new List<string>(); var cur = new System.Text.StringBuilder(); var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted && c == '\\' && i + 1 < line.Length) { cur.Append(c).Append(line[++i]); continue; }
            if (c == '"') quoted = !quoted;
            if (!quoted && char.IsWhiteSpace(c)) { if (cur.Length > 0) list.Add(cur.ToString()); cur.Clear(); continue; }
            cur.Append(c);
        }
        if (cur.Length > 0) list.Add(cur.ToString());
        return list;
    }

    public static string Unquote(string t) =>
        t.Length >= 2 && t[0] == '"' && t[^1] == '"' ? t[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\") : t;

    public static bool StartsWith(IReadOnlyList<string> w, IReadOnlyList<string> p)
    {
        if (w.Count < p.Count) return false;
        for (var i = 0; i < p.Count; i++) if (!w[i].Equals(p[i], StringComparison.Ordinal)) return false;
        return true;
    }

    static (int Len, bool Multi, int Family) Key(IReadOnlyList<string> w, bool top)
    {
        foreach (var (p, n) in Keys)
            if (StartsWith(w, p)) return n == 0 ? (w.Count, true, p.Length) : (Math.Min(n, w.Count), false, 0);
        if (StartsWith(w, ["ip", "route"])) return (Math.Min(w.Count, w.Count > 2 && w[2] == "default" ? 4 : 5), false, 0);
        return (w.Count <= 2 ? 1 : top ? w.Count - 1 : 2, false, 0);
    }

    /// <summary>Adds a setting line, replacing the plain line that has the same key.</summary>
    public static void Set(List<Node> list, List<string> w, bool top)
    {
        var text = string.Join(' ', w);
        var k = Key(w, top);
        if (k.Multi) { if (w[0] is "permit" or "deny" || !list.Any(n => n.Text == text)) Insert(list, new Node(text)); return; }
        var key = w.Take(k.Len).ToList();
        var i = list.FindIndex(n => n.Children == null && StartsWith(n.Words, key) && Key(n.Words, top) is { Multi: false } lk && lk.Len == key.Count);
        if (i >= 0) list[i] = new Node(text); else Insert(list, new Node(text));
    }

    /// <summary>Adds a line after the last one that starts with the same word (else at the end).</summary>
    public static void Insert(List<Node> list, Node node)
    {
        var first = node.Words[0];
        list.Insert(list.FindLastIndex(n => n.Words[0] == first) + 1 is > 0 and var at ? at : list.Count, node);
    }

    /// <summary>The `no` form: drops plain lines that begin with the given words and are named by them.</summary>
    public static void Remove(List<Node> list, List<string> a, bool top) => list.RemoveAll(n =>
    {
        if (n.Children != null) return false;
        var w = n.Words;
        if (!StartsWith(w, a)) return false;
        var k = Key(w, top);
        return a.Count >= k.Len || (k.Multi && a.Count >= k.Family);
    });

    /// <summary>Reads indented running-config text; "!" closes a block, other "!" lines are comments.</summary>
    public static List<Node> Parse(string text)
    {
        var root = new List<Node>();
        var stack = new List<(int Indent, Node N)>();
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var s = raw.Trim();
            if (s.Length == 0) continue;
            var indent = raw.Length - raw.TrimStart().Length;
            while (stack.Count > 0 && stack[^1].Indent > indent) stack.RemoveAt(stack.Count - 1);
            if (s[0] == '!')
            {
                if (s == "!" && stack.Count > 0 && stack[^1].Indent == indent) { stack[^1].N.Children ??= []; stack.RemoveAt(stack.Count - 1); }
                continue;
            }
            if (stack.Count > 0 && stack[^1].Indent == indent) stack.RemoveAt(stack.Count - 1);
            var node = new Node(s);
            if (stack.Count == 0) root.Add(node); else (stack[^1].N.Children ??= []).Add(node);
            stack.Add((indent, node));
        }
        return root;
    }

    public static void Render(List<Node> nodes, List<string> output, string pad = "")
    {
        foreach (var n in nodes)
        {
            output.Add(pad + n.Text);
            if (n.Children == null) continue;
            Render(n.Children, output, pad + "    ");
            output.Add(pad + "!");
        }
    }
}
