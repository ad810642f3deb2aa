// Stand-in for Active Directory and a Windows machine's local accounts, which can't be had here:
// the directory's entries are read from one LDIF file, named by appSettings DirectoryFile.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace System.DirectoryServices
{
    /// <summary>
    /// One directory record: a domain account (dn is its distinguished name) or a local account
    /// (dn is WinNT://MACHINE/name).
    /// </summary>
    internal class Entry
    {
        private readonly Dictionary<string, List<string>> attributes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public Entry(string dn)
        {
            Dn = dn;
        }

        public string Dn { get; private set; }

        public bool IsLocal
        {
            get { return Dn.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>The most specific objectClass, which the file lists last.</summary>
        public string ObjectClass
        {
            get { return Get("objectClass").LastOrDefault() ?? string.Empty; }
        }

        /// <summary>The DC components of the dn joined by dots, e.g. corp.example.</summary>
        public string Domain
        {
            get { return string.Join(".", Dn.Split(',').Select(part => part.Trim()).Where(part => part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(part => part.Substring(3))); }
        }

        public void Add(string name, string value)
        {
            if (!attributes.ContainsKey(name))
                attributes.Add(name, new List<string>());
            attributes[name].Add(value);
        }

        /// <summary>The values as the file gives them; the dn of a domain entry is its
        /// distinguishedName.</summary>
        public List<string> Get(string name)
        {
            if (!IsLocal && name.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase))
                return new List<string> { Dn };
            List<string> values;
            return attributes.TryGetValue(name, out values) ? values : new List<string>();
        }

        /// <summary>The values as the directory serves them, objectSid in binary form.</summary>
        public List<object> GetValues(string name)
        {
            if (!name.Equals("objectSid", StringComparison.OrdinalIgnoreCase))
                return Get(name).Cast<object>().ToList();

            return Get(name).Select(sid =>
            {
                SecurityIdentifier identifier = new SecurityIdentifier(sid);
                byte[] binary = new byte[identifier.BinaryLength];
                identifier.GetBinaryForm(binary, 0);
                return (object)binary;
            }).ToList();
        }
    }

    internal static class DirectoryData
    {
        /// <summary>
        /// Reads the file: records separated by blank lines, a first line "dn: …", then
        /// "attribute: value" lines, an attribute repeated for each of its values.
        /// </summary>
        public static List<Entry> Load()
        {
            List<Entry> entries = new List<Entry>();
            Entry entry = null;
            foreach (string line in File.ReadAllLines(ConfigurationManager.AppSettings["DirectoryFile"]))
            {
                if (line.Trim().Length == 0)
                {
                    entry = null;
                    continue;
                }

                int colon = line.IndexOf(':');
                string value = line.Substring(colon + 1).Trim();
                if (entry == null)
                    entries.Add(entry = new Entry(value));
                else
                    entry.Add(line.Substring(0, colon).Trim(), value);
            }

            return entries;
        }

        /// <summary>
        /// Parses an LDAP filter (RFC 4515) of &amp;, | and attribute=value items. Values are
        /// compared without regard to case; objectCategory=name with a class name, not a DN,
        /// matches the entries whose most specific objectClass it is.
        /// </summary>
        public static Func<Entry, bool> ParseFilter(string filter, ref int position)
        {
            SkipWhiteSpace(filter, ref position);
            Expect(filter, ref position, '(');
            SkipWhiteSpace(filter, ref position);

            char operation = filter[position];
            if (operation == '&' || operation == '|')
            {
                position++;
                List<Func<Entry, bool>> parts = new List<Func<Entry, bool>>();
                SkipWhiteSpace(filter, ref position);
                while (filter[position] == '(')
                {
                    parts.Add(ParseFilter(filter, ref position));
                    SkipWhiteSpace(filter, ref position);
                }
                Expect(filter, ref position, ')');

                if (operation == '&')
                    return entry => parts.All(part => part(entry));
                return entry => parts.Any(part => part(entry));
            }

            int close = filter.IndexOf(')', position);
            if (close < 0)
                throw new ArgumentException("Unbalanced filter: " + filter);
            string item = filter.Substring(position, close - position);
            position = close + 1;

            int equals = item.IndexOf('=');
            if (equals < 0)
                throw new ArgumentException("Invalid filter item: " + item);
            string attribute = item.Substring(0, equals).Trim();
            string value = Unescape(item.Substring(equals + 1).Trim());

            if (attribute.Equals("objectCategory", StringComparison.OrdinalIgnoreCase) && value.IndexOf('=') < 0)
                return entry => entry.ObjectClass.Equals(value, StringComparison.OrdinalIgnoreCase);
            return entry => entry.Get(attribute).Any(found => found.Equals(value, StringComparison.OrdinalIgnoreCase));
        }

        private static void SkipWhiteSpace(string filter, ref int position)
        {
            while (position < filter.Length && char.IsWhiteSpace(filter[position]))
                position++;
        }

        private static void Expect(string filter, ref int position, char expected)
        {
            if (position >= filter.Length || filter[position] != expected)
                throw new ArgumentException("Expected '" + expected + "' at " + position + " in filter: " + filter);
            position++;
        }

        /// <summary>Decodes the \XX escapes, bytes of UTF-8.</summary>
        private static string Unescape(string value)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 2 < value.Length)
                {
                    bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                    bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
            }

            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
