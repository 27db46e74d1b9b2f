namespace XeroSync.CommandLineParser
{
	/// <summary>
	/// What every command switch handler offers, so CommandSwitchArrayList can hold and find them
	/// </summary>
	public interface ICommandSwitch
	{
		/// <summary>
		/// Name of the switch as given in the Command Line Switch attribute
		/// </summary>
		string Name { get; }

		/// <summary>
		/// True if the switch was set on the command line
		/// </summary>
		bool Explicit { get; }
	}
}
