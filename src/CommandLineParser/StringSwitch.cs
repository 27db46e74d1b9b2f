using System.Reflection;

namespace XeroSync.CommandLineParser
{
	/// <summary>
	/// Class representing a string command line switch, e.g. "-name value", "-name:value" or "/name=value"
	/// </summary>
	public class StringSwitch : CommandSwitch
	{
		public StringSwitch(CommandLineSwitchAttribute switchAttribute, object clientObject, PropertyInfo clientPropertyInfo)
		: base(switchAttribute, clientObject, clientPropertyInfo)
		{
			Initialise();
		}

		private void Initialise()
		{
			// Required value, either enclosed in double quotes or a word that does not start with
			// "-" or "/", so a following switch is not taken as this switch's value.
			ValuePattern = @")(?<value>(""[^""]*""|(?!-|/)\S+))";
			SwitchValue = "";
			TypeName = "String";
		}

		/// <summary>
		/// Sets the string value, without any enclosing double quotes
		/// </summary>
		/// <param name="value">String given after the switch name.</param>
		/// <returns>False, so only the first occurrence of the switch is applied.</returns>
		public override bool ParseValue(string value)
		{
			Value = value.Trim('"');
			return false;
		}
	}
}
