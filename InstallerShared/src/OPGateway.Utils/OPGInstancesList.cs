using System;
using System.Collections.Generic;
using System.Linq;

namespace Galbemex.Services.OPGateway.Utils
{
    /// <summary>
    /// Kept in OPG_INSTANCES as the instance folders joined by ';'.
    /// </summary>
    public class OPGInstancesList
    {
        private const char Separator = ';';
        private List<OPGInstance> m_instances;

        public OPGInstancesList()
        {
            m_instances = new List<OPGInstance>();
        }

        public OPGInstancesList(IEnumerable<OPGInstance> instances)
        {
            m_instances = instances.ToList();
        }

        public IEnumerable<OPGInstance> ListOPGInstances
        {
            get { return m_instances; }
        }

        public void DeserializeOPGInstanceList(string serialized)
        {
            // Null, empty, and doubled or trailing separators give no instances; each folder is
            // kept as written.
            m_instances = (serialized ?? string.Empty).Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries)
                .Select(dir => new OPGInstance(dir)).ToList();
        }

        public string SerializeOPGInstanceList()
        {
            // E.g. C:\Gw and C:\Gw\OPGInstance_A give "C:\Gw;C:\Gw\OPGInstance_A"; an empty list
            // gives an empty string.
            return string.Join(Separator.ToString(), m_instances.Select(instance => instance.InstanceDir));
        }
    }
}
