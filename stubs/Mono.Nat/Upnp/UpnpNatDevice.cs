// Stand-in for Mono.Nat's UPnP router device (the Mono.Nat package is not served): keeps the mappings asked of it in memory.
using System.Collections.Generic;
using System.Net;

namespace Mono.Nat.Upnp
{
    public sealed class UpnpNatDevice : INatDevice
    {
        // UPnP IGD error codes
        private const int NoSuchEntryInArray = 714;
        private const int ConflictInMappingEntry = 718;

        private readonly List<Mapping> mappings = new List<Mapping>();

        public void CreatePortMap(Mapping mapping)
        {
            lock (mappings)
            {
                var existing = mappings.Find(m => m.Protocol == mapping.Protocol && m.PublicPort == mapping.PublicPort);
                if (existing == null)
                {
                    mappings.Add(mapping);
                }
                else if (existing.PrivatePort != mapping.PrivatePort || existing.Description != mapping.Description)
                {
                    throw new MappingException(ConflictInMappingEntry, "ConflictInMappingEntry");
                }
            }
        }

        public void DeletePortMap(Mapping mapping)
        {
            lock (mappings)
            {
                if (mappings.RemoveAll(m => m.Protocol == mapping.Protocol && m.PublicPort == mapping.PublicPort) == 0)
                {
                    throw new MappingException(NoSuchEntryInArray, "NoSuchEntryInArray");
                }
            }
        }

        // The stand-in router is on this machine
        public IPAddress GetExternalIP()
        {
            return IPAddress.Loopback;
        }
    }
}
