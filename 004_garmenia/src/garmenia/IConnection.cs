/*
 * Each connection kind pairs a WCF binding with an endpoint address, and has a name and a
 * description.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;

namespace garmenia
{
    public interface IConnection
    {
        Binding GetBinding(bool isHttp);
        EndpointAddress GetEndpointForAnyServers(string uriFull, string info);
        string Name { get; }
        string Comment { get; }
    }
}
