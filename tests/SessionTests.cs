/*
 * Hosts a session service in-process on an unsecured net.tcp loopback endpoint, then checks that
 * the session ID it returns has urn:uuid form, stays the same across calls on one channel, and
 * differs between two channels from one factory.
 */
using System;
using System.ServiceModel;
using Modes.Security.Example;
using Xunit;

namespace Modes.Security.Tests
{
    /// <summary>
    /// Сеанс WCF: служба примера (example/Program.cs) в своем узле.
    /// </summary>
    public class SessionTests
    {
        [Fact]
        public void SessionIdIsTheWcfSessions()
        {
            // The port is fixed, so host.Open throws if another process already listens on it.
            Uri address = new Uri("net.tcp://127.0.0.1:14332/session");
            using (ServiceHost host = new ServiceHost(typeof(SessionService)))
            {
                host.AddServiceEndpoint(typeof(ISessionService), new NetTcpBinding(SecurityMode.None), address);
                host.Open();
                ChannelFactory<ISessionService> factory = new ChannelFactory<ISessionService>(new NetTcpBinding(SecurityMode.None), new EndpointAddress(address));
                ISessionService first = factory.CreateChannel();
                // Each channel opens its own session, which is why the second channel must report
                // a different ID.
                ISessionService second = factory.CreateChannel();

                string id = first.GetSessionId();
                Assert.StartsWith("urn:uuid:", id);
                Assert.Equal(id, first.GetSessionId());
                Assert.NotEqual(id, second.GetSessionId());
                factory.Close();
            }
        }
    }
}
