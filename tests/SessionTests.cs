using System;
using System.ServiceModel;
using Xunit;

namespace Modes.Security.Tests
{
    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface ISessionService
    {
        [OperationContract]
        string GetSessionId();
    }

    public class SessionService : ISessionService
    {
        public string GetSessionId()
        {
            return AspSqlRoleProvider.GetSessionId();
        }
    }

    public class SessionTests
    {
        [Fact]
        public void SessionIdIsTheWcfSessions()
        {
            Uri address = new Uri("net.tcp://127.0.0.1:14332/session");
            using (ServiceHost host = new ServiceHost(typeof(SessionService)))
            {
                host.AddServiceEndpoint(typeof(ISessionService), new NetTcpBinding(SecurityMode.None), address);
                host.Open();
                ChannelFactory<ISessionService> factory = new ChannelFactory<ISessionService>(new NetTcpBinding(SecurityMode.None), new EndpointAddress(address));
                ISessionService first = factory.CreateChannel();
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
