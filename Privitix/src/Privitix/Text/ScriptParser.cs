/*
 * Expands a template string through a fixed chain of regex passes, each working on the previous
 * pass's output: function calls, comparison conditions, if/else blocks, printf calls, bracketed
 * hex character codes and finally plain bracketed variables. The order matters. Comparisons must
 * become [$if(...)] before the if pass reads them. Variables go last so the other constructs
 * consume their own brackets first. If conditions look names up in the resolver directly, and
 * every other lookup goes through an ExpressionParser built on the same resolver.
 */
namespace Privitix.Text
{
    using AT.MIN;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;

    public class ScriptParser
    {
        private readonly IVariableResolver resolver;
        private readonly ExpressionParser expressionParser;
        /// <summary>
        /// Matches "$name([var])" with an optional "* n" or "/ n"; the number must be positive with
        /// no leading zero, e.g. 12, 2.5 or 0.5, but never 0 or 05.
        /// </summary>
        private const string fncExpr = @"\$(?'func'\w+)\(\[\s*(?'variable'\w*)\s*(?:(?'operation'\*|/)\s*(?'literal'[1-9]+[0-9]*(?:\.[0-9]*)?|0\.[0-9]+))?\s*\]\)";
        /// <summary>
        /// Singleline lets blocks span lines; the lazy groups end a block at its first [$end], so
        /// blocks don't nest.
        /// </summary>
        private const string ifExpr = @"\[\$if\((?'condition'.*?)\)\](?'value'.*?)(?:\[\$else\](?'elsevalue'.*?))?\[\$end\]";
        /// <summary>
        /// Operators are one character only, so "[$if([n] &lt;= 3)]" is not rewritten here, and the
        /// if pass then tests only whether n has a value.
        /// </summary>
        private const string predicateExpr = @"\[\$if\(\s*\[(?'variable'\w+)\]\s*(?'predicate'[<>=])\s*(?'literal'[0-9]+(?:\.[0-9]+)?|\'\w+\')\s*\)\]";
        /// <summary>
        /// Each parameter repeats the variable syntax below, and every repetition is kept as a
        /// separate capture of the parameter group.
        /// </summary>
        private const string printfExpr = @"\[\$printf\(\s*""(?'format'.*?)""(?:\s*,\s*(?'parameter'\[\w*(?:\s*(?:\*|/)\s*(?:[1-9]+[0-9]*(?:\.[0-9]*)?|0\.[0-9]+))?\]))*\)\s*\]";
        private const string varExpr = @"\[\s*(?'variable'\w*)\s*(?:(?'operation'\*|/)\s*(?'literal'[1-9]+[0-9]*(?:\.[0-9]*)?|0\.[0-9]+))?\s*\]";
        private static readonly Regex fncRegex = new Regex(fncExpr, RegexOptions.IgnoreCase);
        private static readonly Regex ifRegex = new Regex(ifExpr, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex predicateRegex = new Regex(predicateExpr, RegexOptions.IgnoreCase);
        private static readonly Regex printfRegex = new Regex(printfExpr, RegexOptions.IgnoreCase);
        private static readonly Regex varRegex = new Regex(varExpr);

        public ScriptParser() : this(new NullResolver())
        {
        }

        public ScriptParser(IVariableResolver resolver)
        {
            if (resolver == null)
            {
                throw new ArgumentNullException("resolver", "resolver is null.");
            }
            this.resolver = resolver;
            this.expressionParser = new ExpressionParser(resolver);
        }

        private string m_buildTemplate(string strTemplate)
        {
            Match match = fncRegex.Match(strTemplate);
            // Each function call is judged on its own: a supported one is replaced, an unsupported
            // one stays as written.
            if (match.Success && (match.Groups["func"] != null))
            {
                // When custom functions are off, every $name(...) call stays in the text
                // unchanged.
                if (this.expressionParser.SupportCustomFunction)
                {
                    strTemplate = fncRegex.Replace(strTemplate, new MatchEvaluator(delegate (Match m) {
                        string variable = m.Groups["variable"].ToString();
                        string func = m.Groups["func"].ToString();
                        // Only the variable and function names reach ParseFunction.
                        return this.expressionParser.SupportFunction(func.ToLowerInvariant()) ? this.expressionParser.ParseFunction(variable, func) : m.Value;
                    }));
                }
            }
            strTemplate = predicateRegex.Replace(strTemplate, new MatchEvaluator(delegate (Match m) {
                string variable = m.Groups["variable"].ToString();
                string predicate = m.Groups["predicate"].ToString();
                string literal = m.Groups["literal"].ToString();
                // E.g. "[$if([n]>3)]" becomes "[$if(X)]" with X from ParseVariable; the if pass
                // keeps the then-branch when X is non-empty and holds no [name], and takes the
                // else-branch when X is empty.
                string con = this.expressionParser.ParseVariable(variable, predicate, literal);
                return string.Format("[$if({0})]", con);
            }));
            strTemplate = ifRegex.Replace(strTemplate, new MatchEvaluator(delegate (Match m) {
                string condition = m.Groups["condition"].ToString();
                string value = m.Groups["value"].ToString();
                string elseValue = m.Groups["elsevalue"].ToString();
                // If the condition holds a bracketed name, only the first one decides, and an
                // unknown or empty value picks the else-branch; without brackets, only an empty
                // condition does. A missing else-branch yields empty text.
                Match varMatch = Regex.Match(condition, @"\[(?'variable'\w*)\]");
                if (varMatch.Success)
                {
                    string key = varMatch.Groups["variable"].ToString();
                    if (!this.resolver.ContainsKey(key) || string.IsNullOrEmpty(this.resolver[key].Value))
                    {
                        value = elseValue;
                    }
                }
                else if (condition.Length == 0)
                {
                    value = elseValue;
                }
                return value;
            }));
            strTemplate = printfRegex.Replace(strTemplate, new MatchEvaluator(delegate (Match m) {
                object[] args = this.resolveParameters(m);
                // Parameters are resolved left to right; the invariant number format keeps '.' as
                // the decimal separator.
                return Tools.sprintf(CultureInfo.InvariantCulture.NumberFormat, m.Groups["format"].Value, args);
            }));
            // "[0x41]" becomes the single character with that code. The hex digits after the
            // lowercase "0x" match in either case.
            strTemplate = Regex.Replace(strTemplate, @"\[(?'byte'0x[0-9A-Fa-f]{2})\]", m => new string((char) int.Parse(m.Groups["byte"].ToString().Substring(2), NumberStyles.HexNumber), 1));
            // This runs after the hex pass, since varRegex would also read "[0x41]" as a variable
            // named 0x41. Text inserted by earlier passes is scanned here too.
            strTemplate = varRegex.Replace(strTemplate, new MatchEvaluator(this.m_extractVariable));
            return strTemplate;
        }

        private string m_extractVariable(Match m)
        {
            // Gets the whole match, brackets and any operator included; a double result goes
            // through %f, anything else through ToString.
            object value = this.expressionParser.ParseVariable(m.Value);
            if (value is double)
            {
                return Tools.sprintf(CultureInfo.InvariantCulture.NumberFormat, "%f", new object[] { value });
            }
            return value.ToString();
        }

        private object[] resolveParameters(Match m)
        {
            // Captures holds each repetition of the parameter group in order, so "[a], [b*2]"
            // gives two arguments.
            return new List<object>(from Capture c in m.Groups["parameter"].Captures select this.expressionParser.ParseVariable(c.Value)).ToArray();
        }

        public string ParseExpression(string strTemplate)
        {
            if (strTemplate == null)
            {
                throw new ArgumentNullException("strTemplate", "strTemplate is null.");
            }
            return this.m_buildTemplate(strTemplate);
        }
    }
}
