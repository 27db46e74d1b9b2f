using System;
using System.Globalization;
using System.Reflection;

namespace XeroSync.CommandLineParser
{
	/// <summary>
	/// Class representing an integer command line switch, e.g. "-count 5", "-count:5" or "/count=-5"
	/// </summary>
	public class IntSwitch : CommandSwitch
	{
		public IntSwitch(CommandLineSwitchAttribute switchAttribute, object clientObject, PropertyInfo clientPropertyInfo)
		: base(switchAttribute, clientObject, clientPropertyInfo)
		{
			Initialise();
		}

		private void Initialise()
		{
			// Required value: a negative number, or a word that does not start with "-" or "/".
			ValuePattern = @")(?<value>(-\d\S*|(?!-|/)\S+))";
			SwitchValue = 0;
			TypeName = "Integer";
		}

		/// <summary>
		/// Given the value parameter, sets the integer value
		/// </summary>
		/// <param name="value">String holding a whole number.</param>
		/// <returns>False, so only the first occurrence of the switch is applied.</returns>
		public override bool ParseValue(string value)
		{
			int number;
			if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
				throw new ArgumentException("Integer switch does not recognise \"" + value + "\"");
			Value = number;
			return false;
		}
	}
}
