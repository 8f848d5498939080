/*
 * Transport built on ATransportDriver whose send, start and stop overrides all have empty bodies
 * and do nothing.
 */
using Crestron.RAD.Common.Transports;

namespace GlobalCacheDriver
{
    public class LCBaseTransport : ATransportDriver
    {
        /// <summary>
        /// The message and parameters are ignored, so nothing is sent.
        /// </summary>
        public override void SendMethod(string message, object[] paramaters)
        {
        }

        public override void Start()
        {
        }

        public override void Stop()
        {
        }
    }
}
