using System;
using System.Reflection;

namespace XeroSync.CommandLineParser
{
	/// <summary>
	/// Class representing a boolean command line switch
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
	public class BooleanSwitch : CommandSwitch
	{
		public BooleanSwitch(CommandLineSwitchAttribute switchAttribute, object clientObject, PropertyInfo clientPropertyInfo)
		: base(switchAttribute, clientObject, clientPropertyInfo)
		{
			Initialise();
		}
		
		public BooleanSwitch(string name, string description, object clientObject, PropertyInfo clientPropertyInfo)
		: base(name, description, clientObject, clientPropertyInfo)
		{
			Initialise();
		}
		
		private void Initialise()
		{
			// Optional value that must not start with "-" or "/", so a following switch is not
			// taken as this switch's value. After a space only a boolean word is taken, so a
			// following non-switch argument is left alone. The leading ")" closes the group opened
			// by GetPattern.
			ValuePattern = @")(?<value>((?<=[:=])(?!-|/)\S+|(true|false|yes|no|on|off)(?=\s|$)){0,1})";
			// Default held when the switch does not appear.
			SwitchValue = false;
			TypeName = "Boolean";
		}
		
		/// <summary>
		/// Given the value parameter, sets the correct boolean value
		/// </summary>
		/// <remarks>
		/// The expected formats for boolean are true or false, yes or no, and on or off.
		/// </remarks>
		/// <param name="value">String indicating whether the flag is either on or off.</param>
		/// <returns></returns>
		public override bool ParseValue(string value)
		{
			// A null value would throw here; GetPattern always defines the value group, so it is
			// at least an empty string.
			switch (value.ToLower())
			{
				case "true":case "yes":case "on": 
					Value = true;
				break;
				case "false":case "no":case "off":
					Value = false;
				break;
				// A bare switch with no value means true.
				case "":
					Value = true;
				break;
				default:
					throw new ArgumentException("Boolean switch does not recognise \"" + value + "\"");
			}
			// Returning false stops ParseNextSwitch after the first match, so a repeated switch is
			// only applied once.
			return false;
		}

		/// <summary>
		/// Gets and sets boolean value of switch
		/// </summary>
		public bool BoolValue
		{
			// Cast throws if Value is not a bool.
			get { return (bool)Value; }
			set { Value = value; }
		}
	}
}
