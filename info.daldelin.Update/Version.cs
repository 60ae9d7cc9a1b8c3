using System;
using System.Reflection;

namespace info.daldelin.Update
{
	internal class Version
	{
		public static string GetShortVersion()
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
		    System.Version version = assembly.GetName().Version;
		    return version.Major + "." + version.Minor;
		}
		
		public static string GetCopyright()
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
	        object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
	        // Requires the assembly to carry an AssemblyCopyrightAttribute.
	        AssemblyCopyrightAttribute copyright = (AssemblyCopyrightAttribute)attributes[0];
	        return copyright.Copyright;
		}
	}
}
