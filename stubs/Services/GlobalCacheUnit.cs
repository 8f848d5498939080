// PLACEHOLDER (issue 3)
using System;

namespace Services
{
    public class GlobalCacheUnit : IDisposable
    {
        public GlobalCacheUnit(int httpPort, int tcpPort) { }
        public void Dispose() { }
    }
}
