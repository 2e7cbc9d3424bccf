using System.Collections.Generic;

namespace Piattaforma.modbusDevices
{
    /// <summary>
    /// Words polled from the device, each kept with its read time under the register address it
    /// starts at. A missing address makes the indexer throw KeyNotFoundException.
    /// </summary>
    public class modbusCache : Dictionary<ushort, modbusCacheElement>
    {
        public void Add(ushort address, ushort[] values)
        {
            Add(address, new modbusCacheElement(values));
        }
    }
}
