using System;
using System.Reflection;

namespace XeroSync.CommandLineParser
{
	/// <summary>
	/// Class representing a command line switch whose value is one of an enum's names, matched
	/// without regard to case
	/// </summary>
	public class EnumSwitch : CommandSwitch
	{
		private Type enumType;

		public EnumSwitch(CommandLineSwitchAttribute switchAttribute, Type enumType, object clientObject, PropertyInfo clientPropertyInfo)
		: base(switchAttribute, clientObject, clientPropertyInfo)
		{
			this.enumType = enumType;
			Initialise();
		}

		private void Initialise()
		{
			// Required value that does not start with "-" or "/".
			ValuePattern = @")(?<value>(?!-|/)\S+)";
			// The enum's default, as an unset property of that type holds.
			SwitchValue = Activator.CreateInstance(enumType);
			TypeName = enumType.Name;
		}

		/// <summary>
		/// Given the value parameter, sets the enum value it names
		/// </summary>
		/// <param name="value">Name or number of one of the enum's values.</param>
		/// <returns>False, so only the first occurrence of the switch is applied.</returns>
		public override bool ParseValue(string value)
		{
			object enumValue;
			if (!Enum.TryParse(enumType, value, true, out enumValue) || !Enum.IsDefined(enumType, enumValue))
				throw new ArgumentException(enumType.Name + " switch does not recognise \"" + value + "\"");
			Value = enumValue;
			return false;
		}
	}
}
