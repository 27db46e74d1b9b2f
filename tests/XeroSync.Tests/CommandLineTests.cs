/*
 * Tests the command-line parsing, first through the program itself and then through
 * CommandLineParser on a small options class. The usage tests run the program and check that a
 * help request or an unknown switch prints one usage line per switch of Options, with its aliases,
 * and starts no sync. The other tests build a fresh SwitchOptions and parser each time, call Parse
 * with an argument array or with one string and a flag, then read back the properties and the
 * parser's Switches and UnmatchedSwitches.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using XeroSync.CommandLineParser;
using Xunit;

namespace XeroSync.Tests
{
    public enum Level { Low, High }

    /// <summary>
    /// One property of each kind the parser converts (string, int, enum and bool), so every
    /// conversion is exercised; only Name has an alias, n.
    /// </summary>
    public class SwitchOptions
    {
        [CommandLineSwitch("name", "A name", "n")]
        public string Name { get; set; }

        [CommandLineSwitch("count", "A count")]
        public int Count { get; set; }

        [CommandLineSwitch("level", "A level")]
        public Level Level { get; set; }

        [CommandLineSwitch("verbose", "Verbose")]
        public bool Verbose { get; set; }
    }

    public class CommandLineTests
    {
        [Theory]
        [InlineData("-help")]
        [InlineData("/?")]
        [InlineData("-bogus")]
        public void UsageListsEverySwitchAndSyncsNothing(string argument)
        {
            string output = StandIn.RunIn(Path.GetTempPath(), argument);

            // The check is on the start of the output, so the usage text must come first whether
            // the argument is -help, /? or a switch nobody declared.
            Assert.StartsWith("Command switch syntax:", output);
            // Every switch of Options is expected to print as Boolean, with its name padded to ten
            // characters: a switch named test gives a tab, -test, six spaces, then " Boolean " and
            // a tab.
            foreach (CommandLineSwitchAttribute option in typeof(Options).GetProperties().Select(p => p.GetCustomAttribute<CommandLineSwitchAttribute>()).Where(a => a != null))
            {
                Assert.Contains("\t-" + option.Name.PadRight(10) + " Boolean \t" + option.Description, output);
                foreach (string alias in option.Aliases)
                    Assert.Contains("\t-" + alias.TrimStart('\\').PadRight(10) + " \t\t * Alias for \"-" + option.Name + "\" switch", output);
            }
            // Absence of this text shows that no sync was started after the usage was printed.
            Assert.DoesNotContain("Get xero client detail", output);
        }

        /// <summary>
        /// The enum value is matched in any case (high, High, HIGH), and a switch given on the line
        /// counts as Explicit.
        /// </summary>
        [Theory]
        [InlineData("-name Bob -count 5 -level high")]
        [InlineData("-name:Bob -count:5 -level:High")]
        [InlineData("/name=Bob /count=5 /level=HIGH")]
        public void StringIntAndEnumSwitchesTakeTheirValueInEverySyntax(string commandLine)
        {
            var options = new SwitchOptions();
            var parser = new CommandLineParser.CommandLineParser(options);

            parser.Parse(commandLine.Split(' '));

            Assert.Equal("Bob", options.Name);
            Assert.Equal(5, options.Count);
            Assert.Equal(Level.High, options.Level);
            Assert.True(parser.Switches["level"].Explicit);
            Assert.Empty(parser.UnmatchedSwitches);
        }

        [Fact]
        public void AliasTakesAQuotedValueAndIntTakesANegativeNumber()
        {
            var options = new SwitchOptions();
            var parser = new CommandLineParser.CommandLineParser(options);

            // The value -3 starts with a dash yet must be read as the count, not as a new switch;
            // level, never given, stays not Explicit.
            parser.Parse("-n \"Ann Lee\" -count -3", false);

            Assert.Equal("Ann Lee", options.Name);
            Assert.Equal(-3, options.Count);
            Assert.False(parser.Switches["level"].Explicit);
        }

        [Fact]
        public void QuotedProgramNameValueWithASpaceAndAnArgumentAfterABareSwitchKeepTheirPlace()
        {
            var options = new SwitchOptions();
            // With true the string starts with the quoted program path; its space must not shift
            // the values that follow.
            new CommandLineParser.CommandLineParser(options).Parse("\"C:\\My App\\XeroSync.exe\" -name \"Ann Lee\" -count 2", true);
            Assert.Equal(("Ann Lee", 2), (options.Name, options.Count));

            options = new SwitchOptions();
            var parser = new CommandLineParser.CommandLineParser(options);
            // A bare bool switch takes no value, so Verbose is true and report.csv stays a plain
            // argument, not an unmatched switch.
            parser.Parse(new[] { "-name", "Ann Lee", "-count", "2", "-verbose", "report.csv" });
            Assert.Equal(("Ann Lee", 2, true), (options.Name, options.Count, options.Verbose));
            Assert.Empty(parser.UnmatchedSwitches);
        }

        [Theory]
        [InlineData("-verbose:maybe")]
        [InlineData("-count abc")]
        [InlineData("-level Medium")]
        [InlineData("-level 7")]
        public void ValueThatCannotBeParsedThrows(string commandLine)
        {
            var parser = new CommandLineParser.CommandLineParser(new SwitchOptions());

            Assert.Throws<ArgumentException>(() => parser.Parse(commandLine.Split(' ')));
        }

        [Fact]
        public void UnknownSwitchIsUnmatchedAndTheOthersStillParse()
        {
            var options = new SwitchOptions();
            var parser = new CommandLineParser.CommandLineParser(options);

            // An unknown switch is recorded and parsing goes on, so the count after it is still
            // set.
            parser.Parse(new[] { "-bogus", "-count", "2" });

            Assert.Equal(new[] { "-bogus" }, parser.UnmatchedSwitches);
            Assert.Equal(2, options.Count);
        }
    }
}
