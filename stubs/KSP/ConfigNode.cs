// Stands in for the game's ConfigNode: named key/value nodes and a reader for the game's config file format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

/// <summary>
/// Besides names, values and child nodes, this stub keeps an attached object that the game's
/// ConfigNode lacks. Load never fills it, and nothing here turns it into values, so it exists only
/// on nodes built in code.
/// </summary>
public class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();
    /// <summary>Game object carried along with the node (e.g. the Orbit of a vessel node, the crew of a part node).</summary>
    internal object attached;

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    public void AddValue(string name, object value) { values.Add(new KeyValuePair<string, string>(name, Convert.ToString(value, CultureInfo.InvariantCulture))); }
    public bool SetValue(string name, object value, bool createIfNotFound = false)
    {
        int i = values.FindIndex(v => v.Key == name);
        if (i >= 0) values[i] = new KeyValuePair<string, string>(name, Convert.ToString(value, CultureInfo.InvariantCulture));
        else if (createIfNotFound) AddValue(name, value);
        return i >= 0 || createIfNotFound;
    }
    public bool HasValue(string name) => values.Exists(v => v.Key == name);
    public string GetValue(string name) { int i = values.FindIndex(v => v.Key == name); return i >= 0 ? values[i].Value : null; }
    public string[] GetValues(string name) => values.FindAll(v => v.Key == name).ConvertAll(v => v.Value).ToArray();

    public ConfigNode AddNode(string name) { ConfigNode n = new ConfigNode(name); nodes.Add(n); return n; }
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public bool HasNode(string name) => nodes.Exists(n => n.name == name);
    public ConfigNode GetNode(string name) => nodes.Find(n => n.name == name);
    public ConfigNode[] GetNodes(string name) => nodes.FindAll(n => n.name == name).ToArray();
    public ConfigNode[] GetNodes() => nodes.ToArray();

    /// <summary>Reads `key = value` lines, `//` comments and `NAME { ... }` blocks; null when the file is missing.</summary>
    public static ConfigNode Load(string path)
    {
        if (!File.Exists(path)) return null;
        ConfigNode root = new ConfigNode("root"), cur = root;
        Stack<ConfigNode> stack = new Stack<ConfigNode>();
        string pending = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw;
            int c = line.IndexOf("//", StringComparison.Ordinal);
            if (c >= 0) line = line.Substring(0, c);
            int start = 0;
            for (int i = 0; i <= line.Length; i++)
            {
                char ch = i < line.Length ? line[i] : '\n';
                if (ch != '{' && ch != '}' && ch != '\n') continue;
                string seg = line.Substring(start, i - start).Trim();
                start = i + 1;
                if (seg.Length > 0)
                {
                    int eq = seg.IndexOf('=');
                    if (eq >= 0) cur.AddValue(seg.Substring(0, eq).Trim(), seg.Substring(eq + 1).Trim());
                    else pending = seg;
                }
                if (ch == '{') { stack.Push(cur); cur = cur.AddNode(pending ?? ""); pending = null; }
                else if (ch == '}' && stack.Count > 0) cur = stack.Pop();
            }
        }
        return root;
    }
}
