// PLACEHOLDER (issue 2)
using System.Net;

namespace Services
{
    public partial class IrDatabaseService
    {
        private partial bool HandleKeyService(HttpListenerContext context) { return false; }
    }
}
