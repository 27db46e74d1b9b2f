// Stand-in for the Xero accounting API (see Program.cs): the "where" filter of its list requests, as
// XeroSync writes them: comparisons (==, =, !=, >, >=, <, <=) of a field, dotted for a field of a
// field, with a string, a number or DateTime(y, m, d), joined by AND and OR, with brackets. Field
// names match in any case.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public class Where
    {
        private static readonly Regex token = new Regex(@"\G\s*(""[^""]*""|-?\d+(\.\d+)?|==|!=|>=|<=|[=<>(),]|[A-Za-z_][\w.]*)");
        private readonly List<string> tokens = new List<string>();
        private int position;

        private Where(string expression)
        {
            int at = 0;
            for (Match match = token.Match(expression); match.Success; match = match.NextMatch())
            {
                tokens.Add(match.Groups[1].Value);
                at = match.Index + match.Length;
            }
            if (expression.Substring(at).Trim() != "")
                throw new FormatException("Can not read the filter from: " + expression.Substring(at));
        }

        public static Func<JObject, bool> Parse(string expression)
        {
            var where = new Where(expression);
            Func<JObject, bool> filter = where.Or();
            if (where.position < where.tokens.Count)
                throw new FormatException("Unexpected " + where.tokens[where.position]);
            return filter;
        }

        private Func<JObject, bool> Or()
        {
            Func<JObject, bool> left = And();
            while (Accept("OR"))
            {
                Func<JObject, bool> first = left, second = And();
                left = item => first(item) || second(item);
            }
            return left;
        }

        private Func<JObject, bool> And()
        {
            Func<JObject, bool> left = Comparison();
            while (Accept("AND"))
            {
                Func<JObject, bool> first = left, second = Comparison();
                left = item => first(item) && second(item);
            }
            return left;
        }

        /// <summary>
        /// A name followed by a bracket, such as Name.Contains("a") or Guid("..."), which the Xero
        /// API accepts in a filter, throws a FormatException here, because the name is read as a
        /// field and the bracket is not a comparison.
        /// </summary>
        private Func<JObject, bool> Comparison()
        {
            if (Accept("("))
            {
                Func<JObject, bool> inner = Or();
                Expect(")");
                return inner;
            }
            Func<JObject, object> left = Operand();
            string op = Next();
            if (!new[] { "==", "=", "!=", ">", ">=", "<", "<=" }.Contains(op))
                throw new FormatException("Expected a comparison, found " + op);
            Func<JObject, object> right = Operand();
            return item => Compare(left(item), op, right(item));
        }

        /// <summary>
        /// There is no case for true or false, so IsCustomer==true reads true as a field; records
        /// seldom have one, the right side is null and == gives false, while the Xero API compares
        /// with the boolean.
        /// </summary>
        private Func<JObject, object> Operand()
        {
            string text = Next();
            if (text.StartsWith("\""))
                return item => text.Trim('"');
            if (char.IsDigit(text[0]) || text[0] == '-')
            {
                decimal number = decimal.Parse(text, CultureInfo.InvariantCulture);
                return item => number;
            }
            if (text.Equals("DateTime", StringComparison.OrdinalIgnoreCase))
            {
                Expect("(");
                int year = int.Parse(Next());
                Expect(",");
                int month = int.Parse(Next());
                Expect(",");
                int day = int.Parse(Next());
                Expect(")");
                var date = new DateTime(year, month, day);
                return item => date;
            }
            if (text.Length == 1 && !char.IsLetter(text[0]))
                throw new FormatException("Expected a value, found " + text);
            return item => Field(item, text);
        }

        /// <summary>
        /// The field's value, or null when the record has no such field.
        /// </summary>
        private static object Field(JObject item, string path)
        {
            JToken value = item;
            foreach (string name in path.Split('.'))
                value = (value as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return (value as JValue)?.Value;
        }

        private static bool Compare(object left, string op, object right)
        {
            if (left == null || right == null)
            {
                bool bothNull = left == null && right == null;
                return op == "!=" ? !bothNull : (op == "==" || op == "=") && bothNull;
            }

            int order;
            if (right is DateTime date)
            {
                DateTime leftDate;
                if (!DateTime.TryParse(Convert.ToString(left, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out leftDate))
                    return op == "!=";
                order = leftDate.CompareTo(date);
            }
            else if (right is decimal number)
                order = Convert.ToDecimal(left, CultureInfo.InvariantCulture).CompareTo(number);
            else
                order = string.Compare(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);

            switch (op)
            {
                case "!=": return order != 0;
                case ">": return order > 0;
                case ">=": return order >= 0;
                case "<": return order < 0;
                case "<=": return order <= 0;
                default: return order == 0;
            }
        }

        private string Next()
        {
            if (position >= tokens.Count)
                throw new FormatException("The filter ends too soon");
            return tokens[position++];
        }

        private bool Accept(string expected)
        {
            if (position < tokens.Count && tokens[position].Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                position++;
                return true;
            }
            return false;
        }

        private void Expect(string expected)
        {
            if (!Accept(expected))
                throw new FormatException("Expected " + expected);
        }
    }
}
