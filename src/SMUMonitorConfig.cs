/*
 * Plain settings holder: TCP port, slot name, channel and output folder.
 */
using System;

namespace BKScope
{
    public class SMUMonitorConfig
    {
        public int TcpPort;
        public String SlotName;
        public String Channel;
        public String OutputFolder;
    }
}
