// TEMPORARY (issue 4): stands in for issue 2's IsIssuedKey until IrDatabaseService.Keys.cs lands; removed then.
namespace Services
{
    public partial class IrDatabaseService
    {
        private bool IsIssuedKey(string key)
        {
            return !string.IsNullOrEmpty(key);
        }
    }
}
