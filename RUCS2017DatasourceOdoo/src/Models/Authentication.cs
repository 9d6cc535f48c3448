/*
 * Calls the authenticate method on the common XML-RPC endpoint and returns the untyped reply,
 * which Login reads as a user id or false.
 */
using CookComputing.XmlRpc;
using System;

namespace RUCS2017DatasourceOdoo.Models
{
    [XmlRpcUrl("~/xmlrpc/2/common")]
    internal class Authentication : XmlRpcClientProtocol
    {
        [XmlRpcMethod("authenticate")]
        public Object GetID(string db, string username, string password, string[] userAgentEnv)
              => Invoke(nameof(GetID), new object[] { db, username, password, userAgentEnv });


    }
}
