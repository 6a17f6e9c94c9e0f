/*
 * Builds the WCF BasicHttpBinding and endpoint address for the IConnection contract. GetBinding
 * returns an unsecured binding with large limits, or one using certificate transport security when
 * HTTPS is requested. GetEndpointForAnyServers appends "/basic" to the service URI and attaches
 * the caller's info as an address header. Name and Comment return fixed strings.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace garmenia
{
    public class BasicBindingConnection : IConnection
    {
        public System.ServiceModel.Channels.Binding GetBinding(bool isHttps)
        {
            // The defaults are no security, 404003200-byte message and buffer limits, unlimited
            // reader quotas, 10-second open and close timeouts, and 4-minute send and receive
            // timeouts. In buffered mode MaxBufferSize must equal MaxReceivedMessageSize, or the
            // channel fails to open.
            BasicHttpBinding binding = new BasicHttpBinding
            {
                MaxReceivedMessageSize = 404003200,
                MaxBufferPoolSize = 524288,
                MaxBufferSize = 404003200,

                OpenTimeout = new TimeSpan(0, 0, 10),
                CloseTimeout = new TimeSpan(0, 0, 10),
                ReceiveTimeout = new TimeSpan(0, 4, 0),
                SendTimeout = new TimeSpan(0, 4, 0),

                ReaderQuotas = new System.Xml.XmlDictionaryReaderQuotas()
                {
                    MaxDepth = int.MaxValue,
                    MaxStringContentLength = int.MaxValue,
                    MaxArrayLength = int.MaxValue,
                    MaxBytesPerRead = int.MaxValue
                },

                Security = new BasicHttpSecurity()
                {
                    Mode = BasicHttpSecurityMode.None,
                    Transport = new HttpTransportSecurity()
                    {
                        ClientCredentialType = HttpClientCredentialType.None
                    }
                }
            };
            // The whole Security object is replaced, so the caller must supply a client
            // certificate. The Message settings are ignored in plain Transport mode.
            if (isHttps)
                binding.Security = new BasicHttpSecurity()
                {
                    Mode = BasicHttpSecurityMode.Transport,
                    Transport = new HttpTransportSecurity()
                    {
                        ClientCredentialType = HttpClientCredentialType.Certificate
                    },

                    Message = new BasicHttpMessageSecurity()
                    {
                        ClientCredentialType = BasicHttpMessageCredentialType.Certificate,
                        AlgorithmSuite = System.ServiceModel.Security.SecurityAlgorithmSuite.Default
                    }
                };

            return binding;
        }

        public EndpointAddress GetEndpointForAnyServers(string uriFull, string info)
        {
            EndpointAddress endpoint = new EndpointAddress(uriFull + "/basic");
            EndpointAddressBuilder endpointBuilder = new EndpointAddressBuilder(endpoint);
            endpointBuilder.Headers.Add(AddressHeader.CreateAddressHeader("ClientOrgId", string.Empty, info));

            return endpointBuilder.ToEndpointAddress();
        }

        public string Name
        {
            get { return "BasicBindingConnection"; }
        }

        public string Comment
        {
            get { return "Открытая передача данных"; }
        }
    }
}
