/*
 * Pairs an array of register values with the time it was captured; replacing Values keeps the
 * original timestamp.
 */
using System;

namespace Piattaforma.modbusDevices
{
    public class modbusCacheElement
    {
        protected DateTime _timestamp;
        protected ushort[] u;

        public modbusCacheElement(ushort numberOfPoints) 
        { 
            // Zero-filled array of the requested length.
            u = new ushort[numberOfPoints];
            _timestamp = DateTime.Now;
        }

        public modbusCacheElement(ushort[] value) 
        { 
            u = value;
            _timestamp = DateTime.Now;
        }

        public modbusCacheElement(ushort[] value, DateTime time) 
        { 
            u = value;
            _timestamp = time;
        }

        public modbusCacheElement(modbusCacheElement value) 
        {
            // Shares the source's array rather than copying it, so edits made through either
            // element show in both.
            u = value.Values;
            _timestamp = value.Time; 
        }

        public ushort[] Values
        {
            get { return u; }
            set { u = value; }
        }

        public DateTime Time
        {
            get { return _timestamp; }
        }

    }
}
