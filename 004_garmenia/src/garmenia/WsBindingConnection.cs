/*
 * Supplies a WCF WSHttpBinding and an endpoint address for calls to the server. The binding raises
 * the message size limit and reader quotas and uses message security with Windows credentials.
 * With isHttps, its security object is replaced by transport-with-message-credential security that
 * requires a client certificate.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace garmenia {
    public class WsBindingConnection : IConnection {
        public Binding GetBinding(bool isHttps) {
            var wsBinding = new WSHttpBinding {
                MaxReceivedMessageSize = 204003200,
                MaxBufferPoolSize = 1048576/2,
                ReaderQuotas = {
                    MaxDepth = int.MaxValue,
                    MaxStringContentLength = int.MaxValue,
                    MaxArrayLength = int.MaxValue,
                    MaxBytesPerRead = 1111111111,
                }
            };
            wsBinding.Security.Mode = SecurityMode.Message;
            wsBinding.Security.Message.ClientCredentialType = MessageCredentialType.Windows;
            if (isHttps) {
                // Replaces the security set above as a whole, including its message settings.
                var ws = new WSHttpSecurity {
                    Mode = SecurityMode.TransportWithMessageCredential,
                    Transport = {
                        ClientCredentialType = HttpClientCredentialType.Certificate
                    }
                };
                wsBinding.Security = ws;
            }
            
            return wsBinding;
        }

        public EndpointAddress GetEndpointForAnyServers(string uriFull, string info) {
            var adr = new EndpointAddress(uriFull);
            var builder = new EndpointAddressBuilder(adr);
            // Every message to this address carries a ClientOrgId header with an empty namespace
            // and info as its value.
            builder.Headers.Add(AddressHeader.CreateAddressHeader("ClientOrgId", string.Empty, info));
            return builder.ToEndpointAddress();
        }

        public string Name => "WsBindingConnection";
        public string Comment => "Передача данных шифруется и подписывается. Аутентификация Windows";
    }
}
