using System;
using System.Collections;

namespace XeroSync.CommandLineParser
{
	/// <summary>
	/// Identifies a property as a command line switch
	/// </summary>
	/// <example>
	/// This example illustrates how CommandLineSwitch should be used
	/// <code>
	/// [CommandLineSwitch("help", "Prompts user with usage of program")]
	/// public bool Help
	/// {
	///		get { return _help; }
	///		set { _help = value; }
	/// }
	/// </code>
	/// </example>
	[AttributeUsage(AttributeTargets.Property)] 
    public class CommandLineSwitchAttribute : Attribute
    {
		/// <summary>
		/// Parts of the attribute's first constructor, stored as given; null values are not
		/// checked.
		/// </summary>
		private string name = "";
		private string description = "";
		/// <summary>
		/// Extra names matched in addition to the main name; they are joined into the switch regex
		/// as they stand.
		/// </summary>
		private ArrayList aliases = new ArrayList();
		
		/// <summary>
		/// Standard constructor
		/// </summary>
		/// <param name="name">Name for switch</param>
		/// <param name="description">Description that is displayed in usage</param>
		public CommandLineSwitchAttribute(string name, string description)
		{
			this.name = name;
			this.description = description;
		}
		
		/// <summary>
		/// Constructor with 1 additional alias
		/// </summary>
		/// <param name="name">Name for switch</param>
		/// <param name="description">Description that is displayed in usage</param>
		/// <param name="alias">Additional switch name to be recognized</param>
		public CommandLineSwitchAttribute(string name, string description, string alias)
		{
			this.name = name;
			this.description = description;
			this.aliases.Add(alias);
		}
		
		/// <summary>
		/// Constructor with 2 additional aliases
		/// </summary>
		/// <param name="name">Name for switch</param>
		/// <param name="description">Description that is displayed in usage</param>
		/// <param name="alias1">Additional switch name to be recognized</param>
		/// <param name="alias2">Additional switch name to be recognized</param>
		public CommandLineSwitchAttribute(string name, string description, string alias1, string alias2)
		{
			this.name = name;
			this.description = description;
			this.aliases.Add(alias1);
			this.aliases.Add(alias2);
		}
		
		/// <summary>
		/// Constructor allowing multiple aliases to be passed
		/// </summary>
		/// <param name="name">Name for switch</param>
		/// <param name="description">Description that is displayed in usage</param>
		/// <param name="aliases">Array of additional switch names</param>
		public CommandLineSwitchAttribute(string name, string description, string[] aliases)
		{
			this.name = name;
			this.description = description;
			// A null array here throws from AddRange.
			this.aliases.AddRange(aliases);
		}
		
		/// <summary>
		/// Get name of switch
		/// </summary>
		public string Name
		{
			get { return name; }
		}
		
		/// <summary>
		/// Gets description of switch (can be used as the help context for a switch)
		/// </summary>
		public string Description
		{
			get { return description; }
		}
		
		/// <summary>
		/// Gets list of aliases for switch name
		/// </summary>
		public string[] Aliases
		{
			// Returns a copy, so changes to the array do not affect the attribute.
			get { return (string[])aliases.ToArray(typeof(string)); }
		}
    }
}
