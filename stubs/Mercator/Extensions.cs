// Stand-in for MercatorExtensions (Mercator's extension methods), written from this project's calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace MercatorExtensions
{
    public static class Extensions
    {
        public static IEnumerable<DataRow> RowsEnumerable(this DataTable dt, Func<DataRow, bool> predicate = null) =>
            dt.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted && (predicate == null || predicate(r)));

        public static IEnumerable<DataColumn> ColumnsEnumerable(this DataTable dt, Func<DataColumn, bool> predicate = null) =>
            dt.Columns.Cast<DataColumn>().Where(c => predicate == null || predicate(c));

        public static T Value<T>(this DataRow dr, string column) => dr[column] == DBNull.Value ? default : (T)Convert.ChangeType(dr[column], typeof(T));

        public static bool IsMatch(this string s, string pattern) => Regex.IsMatch(s, pattern);

        /// <summary>Takes off the first tabs (or groups of four spaces) of every line, as many as given.</summary>
        public static string UnIndent(this string s, int count) =>
            string.Join("\n", s.Split('\n').Select(line => Regex.Replace(line, "^(\t| {4}){0," + count + "}", "")));

        public static void AddOrUpdate(this Dictionary<string, object> dictionary, string key, object value) => dictionary[key] = value;

        /// <summary>The elements under node, at any depth, that match.</summary>
        public static IEnumerable<XmlNode> FindNodesRecursive(this XmlNode node, Func<XmlNode, bool> match)
        {
            var found = new List<XmlNode>();
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element) continue;
                if (match(child)) found.Add(child);
                found.AddRange(child.FindNodesRecursive(match));
            }
            return found;
        }

        /// <summary>Compares two numbers rounded to the given decimals.</summary>
        public static int CompareTo(this double value, double other, int decimals) => Math.Round(value, decimals).CompareTo(Math.Round(other, decimals));
    }
}
