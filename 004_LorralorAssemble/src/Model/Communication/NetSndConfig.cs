/*
 * Holds the NetSndHost list and exposes it as an array for ISerializableList; Create(n) replaces
 * the list with n newly constructed hosts, discarding any previous entries.
 */
using System;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
    public class NetSndConfig : ISerializableList
    {
        public NetSndHost[] Hosts = new NetSndHost[0];

        public NetSndConfig()
        {
        }

        public void Create(int iCount)
        {
            Hosts = new NetSndHost[iCount];
            for (int i=0;i<Hosts.Length;i++)
            {
                Hosts[i] = new NetSndHost();
            }
        }

        public Array Array
        {
            get
            {
                return Hosts;
            }
        }
    }
}
