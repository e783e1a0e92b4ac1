// Stands in for Novell.Directory.Ldap.Utilclass.Dn (Novell LDAP client API, not served by any
// registry): parses a distinguished name and gives it back in its plain form.
using System;
using System.Collections.Generic;
using System.Text;

namespace Novell.Directory.Ldap.Utilclass
{
    /// <summary>
    /// A distinguished name as RDNs of type=value pairs (RFC 4514). The constructor throws
    /// ArgumentException for text that is not a DN; ToString joins the RDNs with ',' and drops the
    /// spaces around separators.
    /// </summary>
    public class Dn
    {
        public Dn(string dnString)
        {
            if (dnString == null)
                throw new ArgumentNullException("dnString");

            int pos = 0;
            SkipSpaces(dnString, ref pos);

            if (pos == dnString.Length)
                return;

            while (true)
            {
                StringBuilder rdn = new StringBuilder();

                while (true)
                {
                    rdn.Append(ReadType(dnString, ref pos));
                    rdn.Append('=');
                    rdn.Append(ReadValue(dnString, ref pos));

                    if (pos < dnString.Length && dnString[pos] == '+')
                    {
                        rdn.Append('+');
                        pos++;
                        continue;
                    }
                    break;
                }

                mRdns.Add(rdn.ToString());

                if (pos == dnString.Length)
                    return;

                if (dnString[pos] != ',' && dnString[pos] != ';')
                    throw InvalidDn(dnString);

                pos++;
            }
        }

        public override string ToString()
        {
            return string.Join(",", mRdns);
        }

        static string ReadType(string dn, ref int pos)
        {
            SkipSpaces(dn, ref pos);

            int start = pos;
            while (pos < dn.Length && (char.IsLetterOrDigit(dn[pos]) || dn[pos] == '-' || dn[pos] == '.'))
                pos++;

            string type = dn.Substring(start, pos - start);

            SkipSpaces(dn, ref pos);

            if (type.Length == 0 || pos == dn.Length || dn[pos] != '=')
                throw InvalidDn(dn);

            if (!char.IsLetter(type[0]) && !IsOid(type))
                throw InvalidDn(dn);

            pos++;
            return type;
        }

        static string ReadValue(string dn, ref int pos)
        {
            SkipSpaces(dn, ref pos);

            StringBuilder value = new StringBuilder();

            if (pos < dn.Length && dn[pos] == '"')
            {
                pos++;
                while (pos < dn.Length && dn[pos] != '"')
                {
                    if (dn[pos] == '\\')
                        AppendEscaped(dn, ref pos, value);
                    else
                        value.Append(dn[pos++]);
                }

                if (pos == dn.Length)
                    throw InvalidDn(dn);

                pos++;
                SkipSpaces(dn, ref pos);
                return "\"" + value + "\"";
            }

            int lastNonSpace = 0;
            while (pos < dn.Length && dn[pos] != ',' && dn[pos] != ';' && dn[pos] != '+')
            {
                if (dn[pos] == '\\')
                {
                    AppendEscaped(dn, ref pos, value);
                    lastNonSpace = value.Length;
                    continue;
                }

                if (dn[pos] == '=' || dn[pos] == '"')
                    throw InvalidDn(dn);

                value.Append(dn[pos++]);
                if (value[value.Length - 1] != ' ')
                    lastNonSpace = value.Length;
            }

            value.Length = lastNonSpace;
            return value.ToString();
        }

        /// <summary>
        /// Keeps an escape as written: a backslash and a special character or two hex digits.
        /// </summary>
        static void AppendEscaped(string dn, ref int pos, StringBuilder value)
        {
            if (pos + 1 >= dn.Length)
                throw InvalidDn(dn);

            char next = dn[pos + 1];

            if (Uri.IsHexDigit(next))
            {
                if (pos + 2 >= dn.Length || !Uri.IsHexDigit(dn[pos + 2]))
                    throw InvalidDn(dn);

                value.Append(dn, pos, 3);
                pos += 3;
                return;
            }

            value.Append(dn, pos, 2);
            pos += 2;
        }

        static bool IsOid(string type)
        {
            foreach (char c in type)
            {
                if (!char.IsDigit(c) && c != '.')
                    return false;
            }
            return true;
        }

        static void SkipSpaces(string dn, ref int pos)
        {
            while (pos < dn.Length && dn[pos] == ' ')
                pos++;
        }

        static ArgumentException InvalidDn(string dn)
        {
            return new ArgumentException("Invalid distinguished name: " + dn);
        }

        readonly List<string> mRdns = new List<string>();
    }
}
