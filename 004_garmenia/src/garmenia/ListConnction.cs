/*
 * Shared mutable static list of connection kinds: basic first, then WS.
 */
using System.Collections.Generic;

namespace garmenia
{
    public class ListConnction
    {
        public static List<IConnection> Items = new List<IConnection>()
        {
            new BasicBindingConnection (),
            new WsBindingConnection ()
        };
    }
}
