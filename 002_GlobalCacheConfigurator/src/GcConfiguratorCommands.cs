/*
 * Plain record of a command's numeric id, name and alias.
 */
namespace GlobalCacheConfigurator
{
	public class GcConfiguratorCommands
	{
		public GcConfiguratorCommands()
		{
		}

		public ushort Id { get; set; }
		public string Name { get; set; }
		public string Alias { get; set; }
		}
}
