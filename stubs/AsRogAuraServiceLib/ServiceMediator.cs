/*
 * Stand-in for the lighting service's COM library, which only that service's own installer brings.
 * It is not the service: it answers ServiceHelper's two queries with one "Group" device of a few
 * LEDs and the connected devices, and keeps the last command written under each key. On Windows it
 * is registered with "regasm /codebase AsRogAuraServiceLib.dll", so that ServiceHelper can create it
 * from its CLSID.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace AsRogAuraServiceLib
{
    [ComVisible(true)]
    [Guid("267BA10D-73AA-45EC-B4B2-A037C14A5EF6")]
    public interface ServiceMediator
    {
        string QueryAllDeviceCap { get; }

        string QueryAllDeviceStatus { get; }

        string this[string key] { set; }
    }

    [ComVisible(true)]
    [Guid("95775DC4-77AA-4E94-8CF6-68267EEF1856")]
    [ClassInterface(ClassInterfaceType.None)]
    public class ServiceMediatorClass : ServiceMediator
    {
        private static readonly string[] Leds = { "Left", "Center", "Right" };

        private static readonly string[] ConnectedDevices = { "AacDevice", "Mouse" };

        private readonly Dictionary<string, string> commands = new Dictionary<string, string>();

        public string QueryAllDeviceCap
        {
            get
            {
                return new XElement("root", new XElement("device", new XAttribute("key", "Group"),
                    Leds.Select((name, i) => new XElement("led", new XAttribute("key", i),
                        new XElement("locationname", name))))).ToString();
            }
        }

        public string QueryAllDeviceStatus
        {
            get
            {
                return new XElement("root",
                    ConnectedDevices.Select((name, i) => new XElement("connecteddevice", new XAttribute("key", name), i)),
                    new XElement("ingroupdevice", new XAttribute("key", "AacDevice")),
                    new XElement("device", new XAttribute("key", "Group"),
                        Leds.Select((name, i) => new XElement("led", new XAttribute("key", i),
                            new XElement("color", 0xFF0000), new XElement("hue", 0), new XElement("saturation", 1),
                            new XElement("lightness", 1), new XElement("hue2", 0), new XElement("speed", 2),
                            new XElement("direction", 1), new XElement("hashue2", 0))))).ToString();
            }
        }

        public string this[string key]
        {
            set { commands[key] = value; }
        }
    }
}
