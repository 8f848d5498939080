/*
 * View of a command; the constructor copies only Id from the SystemFunction and leaves Order, Name
 * and Data unset.
 */
namespace GlobalCacheConfigurator.Models
{
    public class CommandViewModel
    {
	    public CommandViewModel(SystemFunction data)
	    {
		    Id = data.Id;
	    }

	    public string Id { get; set; }
	    public string Order { get; set; }
	    public string Name { get; set; }
	    public SystemFunction Data { get; set; }
    }
}
