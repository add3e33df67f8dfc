/*
 * Holds one detected serial device: its registry value name, ID, port, type, firmware reply and
 * project reply.
 */
using System;

namespace ALBEVAN
{
    public class CDAInfo
    {
        public string Regkey { get; set; }
        public string ID { get; set; }
        public string PortName { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
        public string Project { get; set; }
    }
}
