/*
 * Stand-in of the game's API: ConfigNode, a node of the game's config files, with the members that
 * src/ calls and a parser for the format of *.cfg files and of GameData/ModuleManager.ConfigCache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class ConfigNode
{
    public string name;
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();
    private readonly List<KeyValuePair<string, string>> values
        = new List<KeyValuePair<string, string>>();

    public ConfigNode(string name)
    {
        this.name = name;
    }

    /// <summary>The first value of that name, or null.</summary>
    public string GetValue(string name)
    {
        return values.Where(v => v.Key == name).Select(v => v.Value).FirstOrDefault();
    }

    public ConfigNode[] GetNodes(string name)
    {
        return nodes.Where(n => n.name == name).ToArray();
    }

    /// <summary>
    /// Parses a config file into a node that holds its top-level nodes and values. "key = value"
    /// splits at the first '=' (a key may repeat), NAME with '{' on the same or the next line opens
    /// a child node, '}' closes it, and "//" starts a comment.
    /// </summary>
    public static ConfigNode Load(string path)
    {
        var root = new ConfigNode(Path.GetFileName(path));
        var open = new Stack<ConfigNode>();
        open.Push(root);
        string pending = null;
        foreach (string raw in File.ReadAllLines(path)) {
            int comment = raw.IndexOf("//", StringComparison.Ordinal);
            string line = (comment < 0 ? raw : raw.Substring(0, comment)).Trim();
            int equals = line.IndexOf('=');
            if (line == "}") {
                open.Pop();
            } else if (line.EndsWith("{")) {
                string name = line.TrimEnd('{').Trim();
                var child = new ConfigNode(name.Length > 0 ? name : pending);
                open.Peek().nodes.Add(child);
                open.Push(child);
            } else if (equals >= 0) {
                open.Peek().values.Add(new KeyValuePair<string, string>(
                    line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
            } else if (line.Length > 0) {
                pending = line;
            }
        }
        return root;
    }
}
