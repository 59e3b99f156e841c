/*
 * Tests the text templating. TemplateParser fills [name] placeholders through its ResolveVariable
 * event and built-in date and time names. ScriptParser runs [$if]/[$else]/[$end], [$printf(...)],
 * bracketed arithmetic and [0xNN] bytes over a resolver. ExpressionParser evaluates single
 * variables and comparisons. The tests also cover resolvers backed by a dictionary, an object's
 * properties or a TemplateParser, and TemplateVariable's FRVAL string form. Most cases read the
 * fixed Vars table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Privitix.Geo;
using Privitix.Text;
using Xunit;

namespace Privitix.Tests
{
    public class TextTests
    {
        /// <summary>
        /// The values are chosen to expose behaviour: odd Speed shows integer division (7 / 2 = 3),
        /// 255 shows hex FF, and Neg and Lon cover negative int and double.
        /// </summary>
        static readonly Dictionary<string, TemplateVariable> Vars = new Dictionary<string, TemplateVariable>
        {
            { "Name", TemplateVariable.Create("Name", "Bob") },
            { "Empty", TemplateVariable.Create("Empty", "") },
            { "Speed", new TemplateVariable("Speed", 7) },
            { "Code", new TemplateVariable("Code", 255) },
            { "Neg", new TemplateVariable("Neg", -5) },
            { "Rate", new TemplateVariable("Rate", 2.5) },
            { "Lon", new TemplateVariable("Lon", -3.7) },
        };

        static string Script(string template)
        {
            return new ScriptParser(new DictionaryResolver(Vars)).ParseExpression(template);
        }

        /// <summary>
        /// The saved culture is restored in finally, so a failing assertion cannot leave the
        /// thread's culture changed for later tests.
        /// </summary>
        static void WithCulture(CultureInfo culture, Action action)
        {
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = culture;
            try { action(); }
            finally { Thread.CurrentThread.CurrentCulture = saved; }
        }

        /// <summary>
        /// Returning null from values leaves a name unresolved, which puts it into
        /// UnresolvedVariables.
        /// </summary>
        static TemplateParser Parser(Func<string, string> values)
        {
            var parser = new TemplateParser();
            parser.ResolveVariable += (p, name) =>
            {
                string value = values(name);
                return value == null ? null : new TemplateVariable(name, value, typeof(string));
            };
            return parser;
        }

        // Resolver with functions: "up" is supported, any function name is answered by the indexer.
        class FunctionResolver : IFunctionVariableResolver
        {
            public TemplateVariable this[string key] { get { return Vars[key]; } }
            public bool ContainsKey(string key) { return Vars.ContainsKey(key); }
            /// <summary>
            /// Answers any function with "func:value", for example "up" on Name gives "up:Bob";
            /// unknown keys throw because the dictionary indexer does.
            /// </summary>
            public TemplateVariable this[string key, string func] { get { return TemplateVariable.Create(key, func + ":" + Vars[key].Value); } }
            public bool SupportFunction(string func) { return func == "up"; }
        }

        [Fact]
        public void TemplateParserFillsInPlaceholders()
        {
            var seen = new List<string>();
            TemplateParser parser = Parser(n => n == "name" ? "  Bob " : n == "a" ? "A" : null);
            parser.BeginParse += (s, e) => seen.Add(e.Template + ":" + parser.ResolvedVariables.Count);

            // Trace: "  Bob " is trimmed to "Bob"; in "[[a]" the first bracket stays and "A" fills
            // in; "[]" and the unresolved "[who]" become empty, leaving two spaces before "!Bob".
            Assert.Equal("Dear Bob, [A  !Bob", parser.Parse("Dear [name], [[a] [] [who]![name]"));
            Assert.Equal(new[] { "name", "a" }, parser.ResolvedVariables.Select(v => v.Key));
            Assert.Equal(new[] { "who" }, parser.UnresolvedVariables);

            Assert.Equal("plain", parser.Parse("plain"));
            Assert.Empty(parser.ResolvedVariables);
            // "plain:2" shows BeginParse fires before the previous parse's two resolved variables
            // are cleared.
            Assert.Equal("plain:2", seen[1]);
            Assert.Throws<ArgumentException>(() => parser.Parse(null));
        }

        [Fact]
        public void TemplateParserDateAndTimeNamesShareOneMoment()
        {
            var asked = new List<string>();
            TemplateParser parser = Parser(name => { asked.Add(name); return "X"; });
            string[] f = null;
            // The invariant culture makes [AP] give "AM" or "PM".
            WithCulture(CultureInfo.InvariantCulture, () => f = parser.Parse("[yyyy]|[yy]|[M]|[d]|[H]|[h]|[m]|[s]|[AP]|[D]").Split('|'));
            DateTime now = DateTime.Now;
            int[] n = f.Take(8).Select(int.Parse).ToArray();

            Assert.Equal(n[0] % 100, n[1]);
            // Converts the 24-hour value to a 12-hour one: H 0 gives 12, H 12 gives 12, H 15 gives
            // 3.
            Assert.Equal((n[4] + 11) % 12 + 1, n[5]);
            Assert.Equal(n[4] < 12 ? "AM" : "PM", f[8]);
            // All fields must describe one moment within 5 s before now, so they come from a
            // single time taken at parse start.
            Assert.InRange((now - new DateTime(n[0], n[2], n[3], n[4], n[6], n[7])).TotalSeconds, 0, 5);
            Assert.Equal("X", f[9]);
            // Only D reached the handler, so the other names are answered by the parser itself.
            Assert.Equal(new[] { "D" }, asked);
        }

        [Theory]
        [InlineData(12, "12")]
        [InlineData(0, "12")]
        [InlineData(15, "3")]
        public void TemplateParserHourIsOnATwelveHourClock(int hour, string expected)
        {
            var parser = new TemplateParser();
            // The parse's moment is private; it is set once the parser has taken it.
            parser.BeginParse += (s, e) => typeof(TemplateParser).GetField("m_currentTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(parser, new DateTime(2026, 12, 14, hour, 5, 0));
            Assert.Equal(expected, parser.Parse("[h]"));
        }

        [Fact]
        public void TemplateParserLeavesApToHandlerWithoutDesignator()
        {
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            // With empty designators, [AP] is not handled as a time name and goes to
            // ResolveVariable like any other name.
            culture.DateTimeFormat.AMDesignator = culture.DateTimeFormat.PMDesignator = "";
            TemplateParser parser = Parser(n => "<" + n + ">");
            WithCulture(culture, () => Assert.Equal("<AP>", parser.Parse("[AP]")));
        }

        [Fact]
        public void ScriptParserRunsAScript()
        {
            // Trace: Name is non-empty, giving "Hi Bob"; 7 > 5 gives "fast"; 2.5 * 3 = 7.5
            // formatted "%05.1f" gives "007.5"; [0x41] gives "A"; 7 * 2 gives 14.
            Assert.Equal("Hi Bob, fast 007.5 km/h A14",
                Script("[$if([Name])]Hi [Name][$else]Nobody[$end], [$if([Speed] > 5)]fast[$else]slow[$end] [$printf(\"%05.1f km/h\", [Rate * 3])] [0x41][Speed * 2]"));
        }

        /// <summary>
        /// Empty and missing values are false, an empty condition is false, plain text is true,
        /// keywords are case-insensitive and string equality ignores case. In the last case the
        /// body ends at the first [$end] and is emitted without evaluating the inner [$if], so the
        /// second [$end] stays as text.
        /// </summary>
        [Theory]
        [InlineData("[$if([Name])]a[$else]b[$end]", "a")]
        [InlineData("[$if([Empty])]a[$else]b[$end]", "b")]
        [InlineData("[$if([Missing])]a[$else]b[$end]", "b")]
        [InlineData("[$if([Missing])]a[$end]!", "!")]
        [InlineData("[$if()]a[$else]b[$end]", "b")]
        [InlineData("[$if(x)]a[$else]b[$end]", "a")]
        [InlineData("[$IF([Speed] < 5)]a[$ELSE]b[$END]", "b")]
        [InlineData("[$if([Name] = 'BOB')]a[$end]", "a")]
        [InlineData("[$if(x)]a[$if()]b[$end]c[$end]", "a[$if()]bc[$end]")]
        public void ScriptParserConditionals(string template, string expected)
        {
            Assert.Equal(expected, Script(template));
        }

        /// <summary>
        /// Trace: 7 / 2 gives int 3; %o of 14 gives 16; %04d of -5 gives "-005"; "%%" gives "%". A
        /// missing argument prints as empty, and a specifier with no argument left stays as "%s".
        /// </summary>
        [Theory]
        [InlineData("[$printf(\"%d-%d\", [Speed], [Speed / 2])]", "7-3")]
        [InlineData("[$printf(\"%05.1f|%e|%g\", [Rate], [Rate], [Rate])]", "002.5|2.500000e+00|2.5")]
        [InlineData("[$printf(\"%X|%#x|%o|%+d|%04d\", [Code], [Code], [Speed * 2], [Speed], [Neg])]", "FF|0xff|16|+7|-005")]
        [InlineData("[$printf(\"%-5s|%5s|%.2s\", [Name], [Name], [Name])]", "Bob  |  Bob|Bo")]
        [InlineData("[$printf(\"100%% %s and %s\", [Missing])]", "100%  and %s")]
        public void ScriptParserPrintf(string template, string expected)
        {
            Assert.Equal(expected, Script(template));
        }

        /// <summary>
        /// Integer division truncates, doubles print with six decimals, arithmetic on a string
        /// leaves the value, division by zero keeps the bracket text, and missing or empty brackets
        /// print nothing.
        /// </summary>
        [Theory]
        [InlineData("[Speed]/[ Speed / 2 ]", "7/3")]
        [InlineData("[Rate]/[Rate / 2]", "2.500000/1.250000")]
        [InlineData("[Name * 2]", "Bob")]
        [InlineData("[Speed / 0]", "[Speed / 0]")]
        [InlineData("[Missing][]", "")]
        public void ScriptParserVariablesAndBytes(string template, string expected)
        {
            Assert.Equal(expected, Script(template));
        }

        [Fact]
        public void ScriptParserReadsHexBytesInEitherCase()
        {
            Assert.Equal("A\nB\nJ", Script("A[0x0a]B[0x0A][0x4a]"));
        }

        [Fact]
        public void ScriptParserTakesDecimalLiterals()
        {
            // An int variable keeps an int result: 7 * 0.5 = 3.5 prints "3". The literal's
            // fraction is kept in comparisons: 2.5 > 2.25 is true.
            Assert.Equal("3/1.250000/5.000", Script("[Speed * 0.5]/[Rate * 0.5]/[$printf(\"%.3f\", [Rate / 0.5])]"));
            Assert.Equal("slow/fast", Script("[$if([Rate] > 5.5)]fast[$else]slow[$end]/[$if([Rate] > 2.25)]fast[$else]slow[$end]"));
        }

        [Fact]
        public void ScriptParserAppliesTheOperationToNegativeValues()
        {
            // Trace: -5 * 2 = -10; -5 / 2 truncates toward zero to -2; -3.7 * 2 = -7.4.
            Assert.Equal("-10/-2/-7.400000", Script("[Neg * 2]/[Neg / 2]/[Lon * 2]"));
        }

        [Fact]
        public void ScriptParserReadsTheLiteralUnderAnyCulture()
        {
            // de-DE writes decimals with a comma, yet "1.5" is read as 1.5: 7 * 1.5 = 10.5 prints
            // 10, 2.5 * 1.5 prints 3.750000, and the output still uses a point.
            WithCulture(new CultureInfo("de-DE"), () => Assert.Equal("10/3.750000", Script("[Speed * 1.5]/[Rate * 1.5]")));
        }

        [Fact]
        public void ScriptParserJudgesEachFunctionOnItsOwn()
        {
            var script = new ScriptParser(new FunctionResolver());
            // Only "up" is supported, so "$foo" stays as written with its argument filled in,
            // whichever order the two appear in.
            Assert.Equal("up:Bob $foo(Bob)", script.ParseExpression("$up([Name]) $foo([Name])"));
            Assert.Equal("$foo(Bob) up:Bob", script.ParseExpression("$foo([Name]) $up([Name])"));
            // DictionaryResolver has no functions, so ParseFunction yields an empty string.
            Assert.Equal("", new ExpressionParser(new DictionaryResolver(Vars)).ParseFunction("Name", "up"));
            Assert.Equal(" y", new ScriptParser().ParseExpression("[x] y"));
            Assert.Throws<ArgumentNullException>(() => new ScriptParser().ParseExpression(null));
            Assert.Throws<ArgumentNullException>(() => new ScriptParser(null));
        }

        [Fact]
        public void ExpressionParserResolvesVariables()
        {
            var parser = new ExpressionParser(new DictionaryResolver(Vars));
            // Returns the first bracketed variable's typed value (int 7), ignoring the text around
            // it and later variables.
            Assert.Equal(7, parser.ParseVariable("x [Speed] [Name]"));
            Assert.Equal(5.0, parser.ParseVariable("[Rate * 2]"));
            Assert.Equal("", parser.ParseVariable("[Missing]"));
            Assert.Equal("", new ExpressionParser().ParseVariable("[Speed]"));
            Assert.Throws<ArgumentNullException>(() => parser.ParseVariable(null));
            Assert.Throws<ArgumentNullException>(() => new ExpressionParser(null));
        }

        /// <summary>
        /// Results are "1" for true and "" for false. A quoted literal compares as a
        /// case-insensitive string, so int 7 against '7' is false and "Bob" against 'bob' is true.
        /// A missing closing quote is accepted; an unknown operator, a missing variable or a string
        /// against a number give false.
        /// </summary>
        [Theory]
        [InlineData("Speed", ">", "5", "1")]
        [InlineData("Speed", "=", "7", "1")]
        [InlineData("Speed", "<", "7", "")]
        [InlineData("Rate", ">", "2", "1")]
        [InlineData("Speed", "=", "'7'", "")]
        [InlineData("Name", "=", "'bob'", "1")]
        [InlineData("Name", "<", "'BOC'", "1")]
        [InlineData("Name", "=", "'Bob", "1")]
        [InlineData("Name", "=", "5", "")]
        [InlineData("Missing", "=", "5", "")]
        [InlineData("Speed", "!", "7", "")]
        public void ExpressionParserPredicates(string variable, string predicate, string literal, string expected)
        {
            Assert.Equal(expected, new ExpressionParser(new DictionaryResolver(Vars)).ParseVariable(variable, predicate, literal));
        }

        [Fact]
        public void ExpressionParserRejectsMissingParts()
        {
            var parser = new ExpressionParser(new DictionaryResolver(Vars));
            // The literal may be a non-string value, here the int 6.
            Assert.Equal("1", parser.ParseVariable("Speed", ">", 6));
            Assert.Throws<ArgumentException>(() => parser.ParseVariable("", "=", "1"));
            Assert.Throws<ArgumentException>(() => parser.ParseVariable("Speed", null, "1"));
        }

        [Fact]
        public void ObjectPropertyResolverReadsCurrentProperties()
        {
            // Properties are read at lookup time, so the later CityName change shows up; names
            // match without regard to case and keep the key as asked.
            var builder = new LocationBuilder { CityName = "Utrecht", CategoryID = 3, Position = new Position(5, 52, 0) };
            var resolver = new ObjectPropertyResolver(builder);
            builder.CityName = "Delft";

            Assert.True(resolver.ContainsKey("cityNAME"));
            Assert.False(resolver.ContainsKey("nothing"));
            Assert.Null(resolver["nothing"]);
            Assert.Equal(new TemplateVariable("cityname", "Delft", typeof(string)), resolver["cityname"]);
            Assert.Equal(new TemplateVariable("CategoryID", 3), resolver["CategoryID"]);
            Assert.Equal(new TemplateVariable("Position", "5, 52, 0", typeof(Position)), resolver["Position"]);
            // An Address never set comes back as an empty string of type string.
            Assert.Equal(new TemplateVariable("Address", "", typeof(string)), resolver["Address"]);
            // 36 km/h is 10 m/s, and the double prints with six decimals.
            Assert.Equal("10.000000", new ScriptParser(new ObjectPropertyResolver(new Velocity(36, 90, SpeedUnits.Kph))).ParseExpression("[groundspeed]"));
            Assert.Throws<ArgumentException>(() => resolver.ContainsKey(null));
            Assert.Throws<ArgumentException>(() => new ObjectPropertyResolver(null));
        }

        [Fact]
        public void TemplateResolverAsksTheParser()
        {
            // ContainsKey also accepts built-in time names such as yyyy. The indexer throws for
            // unknown names, yet [$if([who])] just evaluates false, while DictionaryResolver
            // throws KeyNotFoundException instead.
            var resolver = new TemplateResolver(Parser(n => n == "name" ? "Bob" : null));
            Assert.True(resolver.ContainsKey("name"));
            Assert.True(resolver.ContainsKey("yyyy"));
            Assert.False(resolver.ContainsKey("who"));
            Assert.Equal("Bob", resolver["name"].Value);
            Assert.Throws<ArgumentOutOfRangeException>(() => resolver["who"]);
            Assert.Equal("Bob!", new ScriptParser(resolver).ParseExpression("[$if([name])][name][$end][$if([who])]?[$end]!"));
            Assert.Throws<KeyNotFoundException>(() => new DictionaryResolver(Vars)["who"]);
        }

        /// <summary>
        /// The format is the value's length, a comma, the value, then the type's full name; the
        /// length lets "a,b" keep its own comma.
        /// </summary>
        [Theory]
        [InlineData("hello", typeof(string), "5,helloSystem.String")]
        [InlineData("a,b", typeof(string), "3,a,bSystem.String")]
        [InlineData("", typeof(string), "0,System.String")]
        [InlineData("42", typeof(int), "2,42System.Int32")]
        public void TemplateVariableFrvalRoundTrip(string value, Type type, string frval)
        {
            var variable = new TemplateVariable("k", value, type);
            Assert.Equal(frval, variable.ToFRVALValueString());
            Assert.Equal(variable, TemplateVariable.FromFRVALValueString("k", frval));
        }

        /// <summary>
        /// Rejected: a length that is not a number, a length longer than the text, an unknown type
        /// name and a missing comma.
        /// </summary>
        [Theory]
        [InlineData("x,abcSystem.String")]
        [InlineData("99,abcSystem.String")]
        [InlineData("3,abcNo.Such.Type")]
        [InlineData("abcSystem.String")]
        public void TemplateVariableFrvalRejectsBadStrings(string frval)
        {
            Assert.Throws<FormatException>(() => TemplateVariable.FromFRVALValueString("k", frval));
        }

        [Fact]
        public void TemplateVariableFrvalNeedsKeyAndString()
        {
            Assert.Throws<ArgumentException>(() => TemplateVariable.FromFRVALValueString(null, "0,System.String"));
            Assert.Throws<ArgumentException>(() => TemplateVariable.FromFRVALValueString("k", null));
        }
    }
}
