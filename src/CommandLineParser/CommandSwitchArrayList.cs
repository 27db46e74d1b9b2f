using System;
using System.Collections;

namespace XeroSync.CommandLineParser
{
	/// <summary>
	/// Strongly-typed collection for CommandSwitch objects
	/// </summary>
	public class CommandSwitchArrayList : ArrayList
	{
		/// <summary>
		/// Adds items to the list if they correctly implement ICommandSwitch
		/// </summary>
		/// <seealso cref="ICommandSwitch"/>
		/// <exception cref="ArrayTypeMismatchException">when the item parameter does not implement the ICommandSwitch interface</exception>
		/// <param name="commandSwitch">command switch to add</param>
		/// <returns>Index of newly added command switch</returns>
		public override int Add(object commandSwitch)
		{
			// Checks are only done here; AddRange and Insert do not go through this override.
			if (!(commandSwitch is ICommandSwitch))
				throw new ArrayTypeMismatchException("Only objects with ICommandSwitch interface may be added to this collection");
			return base.Add(commandSwitch);
		}
		
		/// <summary>
		/// Gets ICommandSwitch by command switch name, or null if not found
		/// </summary>
		public ICommandSwitch this[string switchName]
		{
			get 
			{ 
				ICommandSwitch returnValue = null;
				foreach (ICommandSwitch commandSwitch in this)
				{
					// Name comparison is exact and case-sensitive, and aliases are not searched.
					if (commandSwitch.Name == switchName)
					{
						returnValue = commandSwitch;
						break;
					}
				}
				return returnValue;
			}
		}
	}
}
