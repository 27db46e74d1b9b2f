using System;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;

namespace XeroSync.CommandLineParser
{
	/// <summary>
	/// Contains the logic for strong-type command line parsing
	/// </summary>
	/// <example>
	///	namespace MyApplication
	///	{
	///		using System;
	///	
	///		class TestApp
	///		{
	///			static void Main(string[] args)
	///			{
	///				ApplicationSettings settings = new ApplicationSettings();
	///				CommandLineParser parser = new CommandLineParser(settings);
	///				parser.Parse(args);
	///				if (parser.Switches["help"].Explicit)
	///				{
	///					Console.Write(parser.Usage);
	///				}
	///				else
	///				{
	///					Console.Write(parser.Options);
	///				}
	///			}
	///		}
	///		
	///		public class ApplicationSettings
	///		{
	///			private bool _help;
	///			
	///			[CommandLineSwitch("help", "Prompts user with usage of program")]
	///			public bool Help
	///			{
	///				get { return _help; }
	///				set { _help = value; }
	///			}
	///		}
	///	}
	/// </example>
	public sealed class CommandLineParser
	{
		/// <summary>
		/// Whatever text is left after every switch has removed its own matches; UnmatchedSwitches
		/// scans this.
		/// </summary>
		private string remainingCommandLine = "";
		private CommandSwitchArrayList commandSwitches = new CommandSwitchArrayList();
		
		/// <summary>
		/// Retrieves collection of command switches found in initializing application settings object
		/// </summary>
		public CommandSwitchArrayList Switches
		{
			get { return commandSwitches; }
		}
		
		/// <summary>
		/// Parses switches from command instead of default command line (assumes format of <switches> ... <non-switches>)
		/// </summary>
		/// <param name="commandLine">command line to parse</param>
		/// <param name="includesProgramName">true if command line includes program execution name (same as args[0] in Main)</param>
		public void Parse(string commandLine, bool includesProgramName)
		{
			// Each switch in turn strips its matches, so later switches only see text earlier ones
			// left behind.
			remainingCommandLine = includesProgramName ? trimOffApplicationName(commandLine) : commandLine;
			foreach (CommandSwitch commandSwitch in commandSwitches)
				remainingCommandLine = commandSwitch.ParseNextSwitch(remainingCommandLine);
		}
		
		/// <summary>
		/// Given an existing string array, will parse switches from the command line
		/// </summary>
		/// <remarks>
		/// Unlike calling Environment.GetCommandLineArgs, the first argument will be the
		/// first argument to the program, not the program name.  Therefore it assumes
		/// includeProgramName is false.
		/// </remarks>
		/// <param name="args">array of command line arguments</param>
		public void Parse(string[] args)
		{
			// Arguments are rejoined with single spaces; one holding a space is put back in double
			// quotes, so it stays one value.
			StringBuilder sb = new StringBuilder();
			foreach (string value in args)
			{
				if (sb.Length > 0) sb.Append(" ");
				sb.Append(value.Contains(" ") ? "\"" + value + "\"" : value);
			}
			Parse(sb.ToString(), false);
		}
		
		/// <summary>
		/// Gets command line switch help
		/// </summary>
		public string Usage
		{
			get
			{
				StringBuilder usage = new StringBuilder();
				usage.AppendFormat("{0}\n", "Command switch syntax:");
				usage.Append("\n");
				usage.AppendFormat("\t{0}\n", "<-|/><switchName>[ |:|=<value>]");
				usage.Append("\n");
				usage.AppendFormat("\t{0}\n", "<switchName> switch name.  Listed below.");
				usage.AppendFormat("\t{0}\n", "<value> may be enclosed in double quotes '\"'.");
				usage.Append("\n");
				usage.AppendFormat("{0}\n", "Command line switches:");
				usage.Append("\n");
				foreach (CommandSwitch commandSwitch in Switches)
				{
					// Name is left-padded to 10 characters to line up the type and description
					// columns.
					usage.AppendFormat("\t-{0,-10} {1} \t{2}\n", commandSwitch.Name, commandSwitch.TypeName, commandSwitch.Description);
					foreach (string aliasName in commandSwitch.Aliases)
						usage.AppendFormat("\t-{0,-10} \t\t * Alias for \"-{1}\" switch\n", aliasName.TrimStart(new char[]{'\\'}), commandSwitch.Name);
				}
				return usage.ToString();
			}
		}
		
		/// <summary>
		/// Gets application setting options after parsing command line switches
		/// </summary>
		public string Options
		{
			get
			{
				StringBuilder options = new StringBuilder();
				options.AppendFormat("{0}\n", "Option settings:");
				options.Append("\n");
				foreach (CommandSwitch commandSwitch in Switches)
					options.AppendFormat("\t{0,-10} {1}\n", commandSwitch.Name, commandSwitch.Value);
				return options.ToString();
			}
		}
		
		/// <summary>
		/// Gets application setting explicit options after parsing command line switches
		/// </summary>
		public string ExplicitOptions
		{
			get
			{
				bool foundSwitch = false;
				StringBuilder options = new StringBuilder();
				options.AppendFormat("{0}\n", "Options set:");
				options.Append("\n");
				foreach (CommandSwitch commandSwitch in Switches)
				{
					if (commandSwitch.Explicit)
					{
						options.AppendFormat("\t{0,-10} {1}\n", commandSwitch.Name, commandSwitch.Value);
						foundSwitch = true;
					}
				}
				if (!foundSwitch) options.AppendFormat("\tNo options set.  Using default settings.\n");
				return options.ToString();
			}
		}
		
		/// <summary>
		/// Gets list of command line strings that were not matched to switches
		/// </summary>
		public string[] UnmatchedSwitches
		{
			get
			{
				// Any leftover token starting with "-", "--" or "/" counts as unmatched.
				Regex expression = new Regex(@"(\s|^)(?<match>(-{1,2}|/)(.+?))(?=(\s|$))", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
				MatchCollection matches = expression.Matches(remainingCommandLine);
				ArrayList unmatchedSwitches = new ArrayList();
				foreach (Match match in matches)
					unmatchedSwitches.Add(match.Groups["match"].Value);
				return (string[])unmatchedSwitches.ToArray(typeof(string));
			}
		}
	
		/// <summary>
		/// Use this constructor to initialize the parser
		/// </summary>
		/// <param name="applicationSettingsObject">instance of application settings that contains Command Line Switch attributes set</param>
		public CommandLineParser(object applicationSettingsObject)
		{
			// Switches are discovered by reflection from attributed properties on the settings
			// object.
			commandSwitches.AddRange(CommandSwitch.CreateCommandSwitchHandlers(applicationSettingsObject));
		}
		
		private string trimOffApplicationName(string commandLine)
		{
			// The first token, quoted or not, is taken as the program name and the rest kept as
			// the remainder.
			Regex expression = new Regex(@"^(?<commandLine>(""[^""]*""|(\S)+))(?<remainder>.+)", RegexOptions.ExplicitCapture);
			Match match = expression.Match(commandLine);
			// A Groups lookup never returns null, so this branch never runs; when nothing matches,
			// an empty remainder comes back.
			if (match.Groups["commandLine"] == null) 
				return "";
			return match.Groups["remainder"].Value;
		}
	}
}
