using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Collections;

namespace XeroSync.CommandLineParser
{
	/// <summary>
	/// Abstract base class of all command switch handlers
	/// </summary>
	/// <remarks>
	/// Use this class to create your own command switches handlers for custom formatting.
	/// To use command switch implementation, instantiate the type you wish to use and
	/// add it to a CommandSwitchArrayList.  This array list is the input into the CommandLineParser.
	/// The commandSwitches CommandLineSwitchAttribute is a way of manually creating
	/// command switch handlers instead of allowing CommandLineParser to create those for
	/// you.
	/// </remarks>
	/// <example>
	///	namespace MyApplication
	///	{
	///		using System;
	///	
	///		class TestApp
	///		{
	///			static void Main(string[] args)
	///			{
	///				CommandSwitchArrayList switchHandlers = new CommandSwitchArrayList();
	///				ApplicationSettings settings = new ApplicationSettings();
	///				switchHandlers.Add(new BooleanSwitch("help", "Prompts user with usage of program", settings, settings.GetType().GetProperty("Help")));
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
	///			public bool Help
	///			{
	///				get { return _help; }
	///				set { _help = value; }
	///			}
	///		}
	///	}
	/// </example>
	public abstract class CommandSwitch : ICommandSwitch
	{
		protected string ValuePattern = "";
		protected object SwitchValue;
		private ArrayList aliases = new ArrayList();

		/// <summary>
		/// Reads from the bound property when there is a client object and a getter, otherwise from
		/// the stored SwitchValue.
		/// </summary>
		public object Value
		{
			get
			{
				object returnValue;
				MethodInfo methodInfo = ClientPropertyInfo.GetGetMethod();
				if (ClientObject != null && methodInfo != null)
					returnValue = methodInfo.Invoke(ClientObject, null);
				else
					returnValue = SwitchValue;
				return returnValue;
			}
			set
			{
				// ClientPropertyInfo is used before the null test on the next line, so a null
				// property info throws here.
				MethodInfo methodInfo = ClientPropertyInfo.GetSetMethod();
				if (ClientPropertyInfo != null && methodInfo != null)
					methodInfo.Invoke(ClientObject, new object[]{value});
				SwitchValue = value;
	
				// Any set, including the default set in a subclass Initialise, marks the switch as
				// used.
				Used = true;
			}
		}

		public bool Explicit
		{ get { return Used; } }
		
		/// <summary>
		/// Gets name of switch specified in Command Line Switch attribute
		/// </summary>
		public string Name { get; set; }
		
		/// <summary>
		/// Gets description of switch specified in Command Line Switch attribute
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// Class of the command switch specified on command line
		/// </summary>
		internal object ClientObject { get; set; } 
		
		/// <summary>
		/// Property info from application instantiated class type
		/// </summary>
		internal PropertyInfo ClientPropertyInfo { get; set; }
		
		/// <summary>
		/// Gets the aliases specified in the Command Line Switch attribute
		/// </summary>
		public string[] Aliases
		{
			get { return (string[])aliases.ToArray(typeof(string)); }
		}
		
		/// <summary>
		/// Gets the string representation of type
		/// </summary>
		public string TypeName { get; set; }

		/// <summary>
		/// True if switch was set on the command line
		/// </summary>
		public bool Used { get; private set; } 

		protected CommandSwitch(CommandLineSwitchAttribute switchAttribute, object clientObject, PropertyInfo clientPropertyInfo)
		{
			Initialise(switchAttribute.Name, switchAttribute.Description, clientObject, clientPropertyInfo);
			foreach (string aliasName in switchAttribute.Aliases)
				AddAlias(aliasName);
		}
		
		protected CommandSwitch(string name, string description, object clientObject, PropertyInfo clientPropertyInfo)
		{
			Initialise(name, description, clientObject, clientPropertyInfo);
		}

		private void Initialise(string name, string description, object clientObject, PropertyInfo clientPropertyInfo)
		{
			Name = name;
			Description = description;
			ClientObject = clientObject;
			ClientPropertyInfo = clientPropertyInfo;
		}
		
		/// <summary>
		/// Creates command switch handlers based on members having CommandLineSwitch attribute
		/// </summary>
		/// <param name="applicationSettingsObject">object instance that contains members with CommandLineSwitch Attribute</param>
		/// <returns>Collection of command switch handlers</returns>
		public static CommandSwitch[] CreateCommandSwitchHandlers(object applicationSettingsObject)
		{
			ArrayList commandSwitches = new ArrayList();
			// Only public members are scanned, so private properties with the attribute are
			// ignored.
			foreach (MemberInfo memberInfo in applicationSettingsObject.GetType().GetMembers())
			{
				if (memberInfo is PropertyInfo)
				{
					foreach (Attribute attribute in memberInfo.GetCustomAttributes(false))
					{
						if (attribute is CommandLineSwitchAttribute)
						{
							CommandSwitch newSwitch = NewSwitch(applicationSettingsObject, (CommandLineSwitchAttribute)attribute, (PropertyInfo)memberInfo);
							commandSwitches.Add(newSwitch);
							// Only the first CommandLineSwitch attribute on a property is used.
							break;
						}
					}
				}
			}
			return (CommandSwitch[])commandSwitches.ToArray(typeof(CommandSwitch));
		}
		
		/// <summary>
		/// Parses switch from command line
		/// </summary>
		/// <param name="commandLine">command line to attempt to parse switch from</param>
		/// <returns>Command line with switch removed</returns>
		public string ParseNextSwitch(string commandLine)
		{
			Regex expression = new Regex(GetPattern(), RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
			foreach (Match match in expression.Matches(commandLine))
			{
				string value = null;
				// Groups always returns a group, so value is never null here; an unmatched group
				// gives "".
				if (match.Groups["value"] != null) value = match.Groups["value"].Value;
				// A false return from ParseValue ends the loop, so later matches are ignored.
				if (!ParseValue(value)) break;
			}
			// Every match is replaced by a space, even ones that were not parsed, so they are also
			// dropped from UnmatchedSwitches.
			return expression.Replace(commandLine, " ");
		}
		
		/// <summary>
		/// Parses value from command line switch and adds the appropriate strongly typed value for property set by switch
		/// </summary>
		/// <param name="value">command line string for this switch item</param>
		/// <returns>True if the value can value set for switch, false if the value cannot be set for this switch</returns>
		public virtual bool ParseValue(string value)
		{
			return true;
		}
		
		/// <summary>
		/// Adds an alias for the switch name (smart to add the abbreviations for the switch in particular, e.g. version, ver, and v)
		/// </summary>
		/// <param name="alias">new alias for switch name</param>
		public void AddAlias(string alias)
		{
			aliases.Add(alias);
		}
		
		private string GetPattern()
		{
			// A subclass must set ValuePattern before parsing, or this throws.
			if (ValuePattern.Length == 0)
				throw new ArgumentException();
			// The name and aliases go into the regex unescaped, so special characters in them
			// change the pattern.
			string pattern = @"(\s+|^)(?<match>(-{1,2}|/)(" + Name;
			foreach (string alias in Aliases)
				pattern += "|" + alias;
			// Name must be followed by whitespace, ":", "=" or end of line, e.g. "-verbose:yes" or
			// "/v on".
			pattern += ")(?:\\s+|:|=|$)";
			pattern += ValuePattern;
			return pattern;
		}
		
		private static CommandSwitch NewSwitch(object clientObject, CommandLineSwitchAttribute switchAttrib, PropertyInfo propertyInfo)
		{
			CommandSwitch returnValue;
			Type type = propertyInfo.PropertyType;
			if (type == typeof(bool))
			{
				returnValue = new BooleanSwitch(switchAttrib, clientObject, propertyInfo);
			}
			else if (type == typeof(string))
			{
				returnValue = new StringSwitch(switchAttrib, clientObject, propertyInfo);
			}
			else if (type == typeof(int))
			{
				returnValue = new IntSwitch(switchAttrib, clientObject, propertyInfo);
			}
			else if (type.IsEnum)
			{
				returnValue = new EnumSwitch(switchAttrib, type, clientObject, propertyInfo);
			}
			else
			{
				// Property types other than bool, string, int or an enum make handler creation
				// throw.
				throw new ArgumentException("Unable to find a CommandSwitch to handle given type.");
			}
			return returnValue;
		}
	}
}
