using System.Resources;

namespace DalnoZo.RadMusicScriptBuilder.Properties
{
	// The program's embedded resources, from which Program resolves assemblies that are embedded.
	internal static class Resources
	{
		internal static readonly ResourceManager ResourceManager = new ResourceManager("DalnoZo.RadMusicScriptBuilder.Properties.Resources", typeof(Resources).Assembly);
	}
}
