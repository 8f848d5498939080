// PLACEHOLDER (issue 5)
using Sellevan.Logging.Abstractions;

namespace SELLEVAN.SelviLinDriver.GlobalCacheDisplay
{
    public class GlobalCacheProtocolAvr
    {
        public void InitGlobalCacheConfigurator(GlobalCacheDriver.GlobalCacheDriver driver, ILog log) { }
    }
}
