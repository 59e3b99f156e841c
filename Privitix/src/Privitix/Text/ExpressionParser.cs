using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System;

namespace Privitix.Text {
    /// <summary>
    /// Resolver over a caller-supplied dictionary. Key matching follows that dictionary's comparer,
    /// and the indexer throws KeyNotFoundException for a missing key.
    /// </summary>
    public class DictionaryResolver :IVariableResolver {
        private readonly IDictionary<string, TemplateVariable> dict;
      
        public DictionaryResolver(IDictionary<string, TemplateVariable> dict) {
            this.dict = dict;
        }

        public TemplateVariable this[string key] {
            get { return dict[key]; }
        }

        public bool ContainsKey(string key) {
            return dict.ContainsKey(key);
        }
    }
   
    #region Expression Parser...

    /// <summary>
    /// ExpressionParser is responsible for determine if a given expression is true or
    /// false.  
    /// </summary>
    public class ExpressionParser
    {
        #region Class Members...

        /// <summary>
        /// Template variable resolver.
        /// Maps variable string in template, from a template which can be:
        /// 
        /// &lt;if GPS.Speed >= 5 &amp;&amp; GPS.Speed &lt; 10&gt;
        /// </summary>
        readonly IVariableResolver resolver = new DictionaryResolver(new Dictionary<string,TemplateVariable>());
        
        #endregion
        #region Construction...

        /// <summary>
        /// Constructs an ExpressionParser which uses an empty dictionary that
        /// resolves no variables.
        /// </summary>
        public ExpressionParser() { }
        
        /// <summary>
        /// Constructs an ExpressionParser with a template variable resolver,
        /// so that the variables it finds in its expression ie "GPS.Speed >= 5",
        /// this variable resolver will then lookup the value of GPS.Speed in
        /// order to determine if the condition GPS.Speed >= 5 is true or false.
        /// </summary>
        /// <param name="resolver">Template variable resolver used to look up value of variables found in expression.</param>
        public ExpressionParser(IVariableResolver resolver)
        {
            // A null resolver is rejected so every lookup below can dereference it.
            if (resolver == null) throw new ArgumentNullException("resolver", "resolver is null.");

            this.resolver = resolver;
        }
        
        #endregion
        #region Methods...

        /// <summary>
        /// Parses and resolve the value of a given variable.  
        /// 
        /// For example, parsing directive [Speed] will return the value of Speed 
        /// consulting the variable resolver that was passed into the constructor.
        /// 
        /// Also supports multiplications and divisions, like this: [Speed * 2] or [Speed / 2]. 
        /// This WILL NOT WORK with strings. If it is not a int or double, the value is returned, and * or / will be ignored.
        /// </summary>
        /// <param name="strInput">A variable directive containing the name of the variable to resolve.</param>
        /// <returns>The resolved value of the variable.</returns>
        static readonly string variableExpr = @"\[\s*(?'variable'\w*)(?:\s*(?'operation'\*|/)\s*(?'literal'[1-9]+[0-9]*(?:\.[0-9]*)?|0\.[0-9]+)\s*)?\]";
        /// <summary>
        /// Matches "[name]", "[name * n]" or "[name / n]". A literal below 1 is written as "0.5",
        /// so "[Speed / 0]" does not match at all and ParseVariable returns an empty string.
        /// </summary>
        static readonly Regex variableRegex = new Regex(variableExpr);

        /// <summary>
        /// Only a resolver implementing IFunctionVariableResolver handles functions. With any other
        /// resolver, the result is an empty string.
        /// </summary>
        public string ParseFunction(string strVariable, string strFunction) {
            if (SupportCustomFunction) {
               return ((IFunctionVariableResolver)resolver)[strVariable, strFunction].Value;
            }

            return string.Empty;
        }

        public bool SupportCustomFunction {
            get { return resolver is IFunctionVariableResolver; }
        }

        public bool SupportFunction(string strFunc) {
            bool bSupported = false;

            if (resolver is IFunctionVariableResolver) {
                bSupported = ((IFunctionVariableResolver)resolver).SupportFunction(strFunc);
            }

            return bSupported;
        }

        /// <summary>
        /// Returns an int or double for numeric variables and the raw string otherwise. An empty
        /// string comes back when the input does not match or the variable is unknown. Only the
        /// first match in strInput is used.
        /// </summary>
        public object ParseVariable(string strInput) {
            if (strInput == null) throw new ArgumentNullException("strInput", "strInput is null.");
            object retValue = string.Empty;

            Match m = variableRegex.Match(strInput);
            
            if (m.Success) {
                string variable = m.Groups["variable"].ToString();
                if (resolver.ContainsKey(variable)) {
                    TemplateVariable templateVariable = resolver[variable];

                    if (templateVariable.ValueType == typeof(int)) {
                        retValue = int.Parse(templateVariable.Value);
                    }
                    else if (templateVariable.ValueType == typeof(double)) {
                        retValue = double.Parse(templateVariable.Value, CultureInfo.InvariantCulture);
                    }
                    else {
                        retValue = templateVariable.Value;
                    }

                    // Make sure values is valid before trying to do match operations. 
                    double value;

                    // The operation is applied only if the value parses as a number, sign and
                    // exponent included, so "-5" with "* 2" gives -10.
                    if ((templateVariable.ValueType == typeof(int) || templateVariable.ValueType == typeof(double)) &&
                        double.TryParse(templateVariable.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) {
                        //Optional variable oerations. 
                        if (m.Groups["operation"].Success) {
                            string literal = m.Groups["literal"].ToString();
                            double secondaryValue;
                            if (!double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out secondaryValue)) {
                                throw new Exception(string.Format("{0} is not a valid literal", literal));
                            }

                            // Example: Speed = 7 as int, "[Speed / 2]" gives 3.5.
                            double resultValue = m.Groups["operation"].ToString() == "*" ? value * secondaryValue : value / secondaryValue;

                            if (templateVariable.ValueType == typeof(int)) {
                                // The cast truncates toward zero to keep an int variable an int,
                                // so 3.5 becomes 3.
                                retValue = (int)resultValue;
                            }
                            else {
                                retValue = resultValue;
                            }
                        } 
                    }
                }
            }

            return retValue;
        }

        public string ParseVariable(string strVariable, string strPredicate, int iLiteral)
        {
            // The int is formatted as a bare integer, so the numeric branch below handles it.
            return ParseVariable(strVariable, strPredicate, iLiteral.ToString());
        }

        /// <summary>
        /// Parses the expression containing an if conditional pattern such as '&lt;if Name = 'Something'&gt;'.  
        /// For example, &lt;if GPS.Speed > 5&gt; will return the '1' if the current GPS speed is 
        /// greater than 5.  The value of the variable will be looked up in the variable
        /// resolver that was passed into the constructor.
        /// </summary>
        /// <param name="strVariable">The name of first value to look up in the variable resolver eg "GPS.Speed".</param>
        /// <param name="strPredicate">A comparison operator: "=", "&lt;" or "&gt;".</param>
        /// <param name="literal">A second value to compare with, such as "5" or a quoted string.</param>
        /// <returns>A string of the resulting expression operation.</returns>
        public string ParseVariable(string strVariable, string strPredicate, string literal)
        {
            if (string.IsNullOrEmpty(strVariable)) throw new ArgumentException("strVariable is null or empty.", "strVariable");
            if (string.IsNullOrEmpty(strPredicate)) throw new ArgumentException("strPredicate is null or empty.", "strPredicate");

            string retValue = string.Empty;
            // Returns "1" for true. An empty string means false, an unknown variable, a type
            // mismatch or an unrecognized predicate. literal must not be null, because Trim is
            // called on it.
            if (resolver.ContainsKey(strVariable))
            {
                // A literal counts as a string only if quotes were trimmed from it, e.g. "'abc'"
                // becomes abc. Any number of quotes at either end are removed, so "'abc" also
                // counts.
                string strTest = literal.Trim('\'');
                // string comparison
                if (strTest != literal)
                {
                    TemplateVariable tempVariable = resolver[strVariable];
                    if (tempVariable.ValueType == typeof(string)) {
                        // Case-insensitive and culture-invariant, so "abc" = "ABC" holds and "abc"
                        // < "ABD" holds.
                        int c = string.Compare(tempVariable.Value, strTest, StringComparison.InvariantCultureIgnoreCase);
                        if ((strPredicate == "=" && c == 0) ||
                            (strPredicate == "<" && c < 0) ||
                            (strPredicate == ">" && c > 0))
                        {
                            retValue = "1";
                        }
                    }
                }
                // numeric comparison
                else
                {
                    double dblLiteral;
                    // The literal and the variable are both parsed as doubles, so 7 > 5.5 is true.
                    if (Double.TryParse(literal, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out dblLiteral))
                    {
                        TemplateVariable tempVariable = resolver[strVariable];
                        if (tempVariable.ValueType == typeof(int) || tempVariable.ValueType == typeof(double))
                        {
                            double value = double.Parse(tempVariable.Value, NumberStyles.Float, NumberFormatInfo.InvariantInfo);
                            if ((strPredicate == "=" && value == dblLiteral) ||
                                (strPredicate == "<" && value < dblLiteral) ||
                                (strPredicate == ">" && value > dblLiteral))
                            {
                                retValue = "1";
                            }
                        }
                    }
                }
            }

            return retValue;
        }
        #endregion
    }
    #endregion
}
