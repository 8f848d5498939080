// Replaces the IR database and its key service. The key service's routes are in
// IrDatabaseService.Keys.cs, the database's in IrDatabaseService.Database.cs.
using System.Net;

namespace Services
{
    public partial class IrDatabaseService : HttpService
    {
        private readonly string _dataDirectory;

        public IrDatabaseService(int port, string dataDirectory) : base(port)
        {
            _dataDirectory = dataDirectory;
        }

        protected override void Handle(HttpListenerContext context)
        {
            if (!HandleKeyService(context) && !HandleDatabase(context))
            {
                ReplyJson(context, 404, new { message = "No such route." });
            }
        }

        private partial bool HandleKeyService(HttpListenerContext context);

        private partial bool HandleDatabase(HttpListenerContext context);
    }
}
