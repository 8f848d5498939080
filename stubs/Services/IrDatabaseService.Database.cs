// PLACEHOLDER (issue 4)
using System.Net;

namespace Services
{
    public partial class IrDatabaseService
    {
        private partial bool HandleDatabase(HttpListenerContext context) { return false; }
    }
}
