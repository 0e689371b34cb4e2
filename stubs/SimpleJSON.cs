// Stand-in for SimpleJSON (a JSON reader for Unity): parses JSON text into nodes that read as
// strings or numbers. Written from the game's calls; numbers and numeric strings both read.
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SimpleJSON
{
    public class JSONNode
    {
        readonly Dictionary<string, JSONNode> children = new Dictionary<string, JSONNode>();

        public string Value = string.Empty;

        // A missing key reads as an empty node: 0 as a number.
        public JSONNode this[string key]
        {
            get
            {
                JSONNode node;
                return children.TryGetValue(key, out node) ? node : new JSONNode();
            }
            set { children[key] = value; }
        }

        public double AsDouble
        {
            get
            {
                double v;
                return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
            }
        }

        public float AsFloat { get { return (float)AsDouble; } }
        public int AsInt { get { return (int)AsDouble; } }
    }

    public static class JSON
    {
        public static JSONNode Parse(string text)
        {
            int at = 0;
            return Read(text, ref at);
        }

        static void Skip(string s, ref int at)
        {
            while (at < s.Length && char.IsWhiteSpace(s[at])) at++;
        }

        static JSONNode Read(string s, ref int at)
        {
            Skip(s, ref at);
            JSONNode node = new JSONNode();
            if (at >= s.Length) return node;
            char c = s[at];
            if (c == '{' || c == '[')
            {
                char close = c == '{' ? '}' : ']';
                at++;
                for (int index = 0; ; index++)
                {
                    Skip(s, ref at);
                    if (at < s.Length && s[at] == close) break;
                    string key = index.ToString(CultureInfo.InvariantCulture);
                    if (c == '{')
                    {
                        key = ReadString(s, ref at);
                        Skip(s, ref at);
                        at++; // ':'
                    }
                    node[key] = Read(s, ref at);
                    Skip(s, ref at);
                    if (at < s.Length && s[at] == ',') at++;
                }
                at++;
            }
            else if (c == '"')
            {
                node.Value = ReadString(s, ref at);
            }
            else
            {
                int start = at;
                while (at < s.Length && ",}] \t\r\n".IndexOf(s[at]) < 0) at++;
                node.Value = s.Substring(start, at - start);
            }
            return node;
        }

        static string ReadString(string s, ref int at)
        {
            StringBuilder sb = new StringBuilder();
            at++;
            while (at < s.Length && s[at] != '"')
            {
                char c = s[at++];
                if (c == '\\')
                {
                    c = s[at++];
                    if (c == 'n') c = '\n';
                    else if (c == 't') c = '\t';
                    else if (c == 'u')
                    {
                        c = (char)int.Parse(s.Substring(at, 4), NumberStyles.HexNumber);
                        at += 4;
                    }
                }
                sb.Append(c);
            }
            at++;
            return sb.ToString();
        }
    }
}
