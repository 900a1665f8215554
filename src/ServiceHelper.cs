/*
 * Wraps a COM lighting service and mirrors its state in two lists. On construction it creates the
 * service object, asks it to rescan devices, and copies its XML capability and status replies into
 * DevList and SyncList. DevList holds per-LED settings of the "Group" device, and SyncList holds
 * the connected devices and whether each is in the sync group. Callers then edit those lists and
 * the public fields and call CreateProfile, which turns everything back into an XML command and
 * writes it through the service indexer. QueryCap must run before QueryStatus, because QueryStatus
 * only updates DevList entries whose id already exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using AsRogAuraServiceLib;

namespace WELVINOR
{
	public class ServiceHelper
	{
		/// <summary>
		/// One connected device from the status reply; order comes from the element text, and
		/// synced is true only when an ingroupdevice element with the same key is present.
		/// </summary>
		public class SyncInfo
		{
			public string name;
			public int order;
			public bool synced;
		}

		/// <summary>
		/// Settings of one LED inside the Group device, keyed by id; QueryStatus fills the colour
		/// and effect values and CreateProfile writes them back as they stand.
		/// </summary>
		public class DeviceDetail
		{
			public string name
			{
				get;
				set;
			}

			public string id
			{
				get;
				set;
			}

			public bool sync
			{
				get;
				set;
			}

			public int color
			{
				get;
				set;
			}

			public double hue
			{
				get;
				set;
			}

			public double saturation
			{
				get;
				set;
			}

			public double lightness
			{
				get;
				set;
			}

			public int speed
			{
				get;
				set;
			}

			public int direction
			{
				get;
				set;
			}

			public bool hashue2
			{
				get;
				set;
			}

			public double hue2
			{
				get;
				set;
			}

			public int mode
			{
				get;
				set;
			}

			public int power
			{
				get;
				set;
			}

			/// <summary>
			/// These defaults stay until QueryStatus overwrites speed and direction; mode is never
			/// read from the status reply or written into a led element.
			/// </summary>
			public DeviceDetail()
			{
				this.mode = 1;
				this.direction = 1;
				this.speed = 2;
			}
		}

		public int sync_mode;

		/// <summary>
		/// Written only for mode 18, as thermal_threshold_two, while temperature_lower becomes
		/// thermal_threshold_one.
		/// </summary>
		public double temperature_upper;

		public double temperature_lower;

		public int effect_speed;

		public int direction;

		public int music_index;

		/// <summary>
		/// Written as the Group device's isenabled value in every profile.
		/// </summary>
		public int Power = 1;

		public List<DeviceDetail> DevList;

		public List<SyncInfo> SyncList;

		private ServiceMediator ctrl;

		private string HostName = "AacDevice";

		private string version = "1.1";

		/// <summary>
		/// Callers set this after editing SyncList; CreateProfile sends the list and clears the
		/// flag before building its own command.
		/// </summary>
		public bool SyncListChanged;

		public string GetServiceVersion()
		{
			return this.version;
		}

		public string getHostName()
		{
			return this.HostName;
		}

		/// <summary>
		/// The lists are created before RescanDevice, which already runs QueryCap then QueryStatus.
		/// sync_mode and effect_speed are assigned last, so the queries cannot change them.
		/// </summary>
		public ServiceHelper()
		{
			if (this.DevList == null)
			{
				this.DevList = new List<DeviceDetail>();
			}
			if (this.SyncList == null)
			{
				this.SyncList = new List<SyncInfo>();
			}
			if (this.ctrl == null)
			{
				this.ctrl = (ServiceMediator)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("95775DC4-77AA-4E94-8CF6-68267EEF1856")));
			}
			this.RescanDevice();
			this.QueryCap();
			this.QueryStatus();
			this.sync_mode = 4;
			this.effect_speed = 0;
		}

		/// <summary>
		/// Rebuilds DevList from scratch with the name and id of every led under a device whose key
		/// is "Group". On an empty reply it returns false and leaves DevList empty, because the
		/// list is cleared first.
		/// </summary>
		public bool QueryCap()
		{
			this.DevList.Clear();
			string queryAllDeviceCap = this.ctrl.QueryAllDeviceCap;
			if (queryAllDeviceCap.Length <= 0)
			{
				Console.WriteLine("[Aura][ServiceHelper] Got  empty capability string");
				return false;
			}
			XElement root = XDocument.Parse(queryAllDeviceCap).Root;
			if (root == null)
			{
				Console.WriteLine("[Aura][ServiceHelper] Root Element is NELL");
				return false;
			}
			IEnumerable<XElement> groupDevices = from el in root.Descendants("device")
			where (string)el.Attribute("key") == "Group"
			select el;
			// Descendants is applied to the filtered device elements, so led elements at any depth
			// below a Group device are included.
			foreach (XElement led in groupDevices.Descendants("led"))
			{
				this.DevList.Add(new DeviceDetail
				{
					name = led.Element("locationname").Value,
					id = led.Attribute("key").Value
				});
			}
			return true;
		}

		/// <summary>
		/// Replaces SyncList with a fresh list and fills colour and effect values into matching
		/// DevList entries. An empty reply returns false and leaves both lists as they were.
		/// </summary>
		public bool QueryStatus()
		{
			string queryAllDeviceStatus = this.ctrl.QueryAllDeviceStatus;
			if (queryAllDeviceStatus.Length <= 0)
			{
				Console.WriteLine("[Aura][ServiceHelper] Got  empty status string");
				return false;
			}
			XElement root = XDocument.Parse(queryAllDeviceStatus).Root;
			if (root == null)
			{
				Console.WriteLine("[Aura][ServiceHelper] Root Element is NELL");
				return false;
			}
			this.SyncList.Clear();
			// Convert.ToInt16 parses the element text, so "2" gives order 2 and non-numeric text
			// throws FormatException.
			this.SyncList = root.Descendants("connecteddevice").Select(node => new SyncInfo
			{
				name = (string)node.Attribute("key"),
				order = Convert.ToInt16(node.Value)
			}).ToList();
			foreach (XElement ingroupDevice in root.Descendants("ingroupdevice"))
			{
				foreach (SyncInfo syncInfo in this.SyncList)
				{
					if (syncInfo.name == (string)ingroupDevice.Attribute("key"))
					{
						syncInfo.synced = true;
					}
				}
			}
			// First throws InvalidOperationException if no device element has key "Group".
			foreach (XElement led in root.Descendants("device")
				.First(c => (string)c.Attribute("key") == "Group")
				.Descendants("led"))
			{
				foreach (DeviceDetail device in this.DevList)
				{
					if (led.Attribute("key").Value == device.id)
					{
						device.color = int.Parse(led.Element("color").Value);
						device.hue = Convert.ToDouble(led.Element("hue").Value);
						device.saturation = Convert.ToDouble(led.Element("saturation").Value);
						device.lightness = Convert.ToDouble(led.Element("lightness").Value);
						device.hue2 = Convert.ToDouble(led.Element("hue2").Value);
						device.speed = Convert.ToInt32(led.Element("speed").Value);
						device.direction = Convert.ToInt32(led.Element("direction").Value);
						// The value arrives as "0" or "1" and goes through a short to a bool, so
						// "1" gives true.
						device.hashue2 = Convert.ToBoolean(Convert.ToInt16(led.Element("hashue2").Value));
					}
				}
			}
			return true;
		}

		public void CreateProfile(int funcid, int mode)
		{
			string header = "ASUS_AURA";
			int colorSynced = 0;
			int singleColor = 1;
			// A pending sync list is sent as its own command before the profile command.
			if (this.SyncListChanged)
			{
				this.SendSyncList();
				this.SyncListChanged = false;
			}
			XElement root = new XElement("root",
				new XElement("header", header),
				new XElement("version", this.version),
				new XElement("funcid", funcid),
				new XElement("device",
					new XAttribute("key", "Group"),
					new XElement("isenabled", this.Power),
					new XElement("scene",
						new XElement("state", "S0"),
						new XElement("mode",
							new XAttribute("key", mode),
							new XElement("iscolorsynced", colorSynced),
							new XElement("singlecolor", singleColor),
							new XElement("effect_speed", this.effect_speed)))));
			XElement modeElement = root.Element("device").Element("scene").Element("mode");
			modeElement.Add(new XElement("effect_path_order"));
			XElement pathOrder = modeElement.Element("effect_path_order");
			// Example: SyncList [AacDevice, Pad, Mouse] gives AacDevice 0 (written here), Pad 1
			// and Mouse 2. The host is never written twice, and unsynced devices still get an
			// order.
			int order = 0;
			pathOrder.Add(new XElement("order",
				new XAttribute("key", this.HostName),
				0));
			foreach (SyncInfo syncInfo in this.SyncList)
			{
				if (syncInfo.name != this.HostName)
				{
					order++;
					pathOrder.Add(new XElement("order",
						new XAttribute("key", syncInfo.name),
						order));
				}
			}
			// Only modes 8, 18 and 19 get extra elements; any other mode carries just the common
			// fields and the LEDs.
			switch (mode)
			{
			case 8:
				modeElement.Add(new XElement("color_type", "Plain"));
				modeElement.Add(new XElement("start_end_color_cycle_start", 0));
				modeElement.Add(new XElement("start_end_color_cycle_range", 1));
				modeElement.Add(new XElement("start_end_color_cycle_end", 1));
				modeElement.Add(new XElement("start_to_end_or_end_to_start", 1));
				break;
			case 18:
				modeElement.Add(new XElement("thermal_threshold_one", this.temperature_lower));
				modeElement.Add(new XElement("thermal_threshold_two", this.temperature_upper));
				modeElement.Add(new XElement("thermal_value_type", "Thermal"));
				break;
			case 19:
				modeElement.Add(new XElement("music_index", this.music_index));
				break;
			}
			// LEDs are appended after the mode-specific elements, so they come last inside mode.
			foreach (DeviceDetail device in this.DevList)
			{
				XElement ledElement = new XElement("led",
					new XAttribute("key", device.id),
					new XElement("color", device.color),
					new XElement("hue", device.hue),
					new XElement("saturation", device.saturation),
					new XElement("lightness", device.lightness),
					new XElement("speed", device.speed),
					new XElement("direction", device.direction),
					new XElement("hashue2", Convert.ToInt32(device.hashue2)),
					new XElement("hue2", device.hue2));
				modeElement.Add(ledElement);
			}
			string xml = root.ToString();
			xml = xml.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
			// Every call also writes the profile to CreateXML.xml, relative to the current working
			// directory.
			root.Save("CreateXML.xml");
			// The command goes through the service indexer with key "L", the same key that
			// SendSyncList and RescanDevice use.
			this.ctrl["L"] = xml;
		}

		/// <summary>
		/// Builds a funcid 7 command listing every SyncList entry with ingroup 1 when synced and 0
		/// otherwise.
		/// </summary>
		public void SendSyncList()
		{
			string header = "ASUS_AURA";
			int funcid = 7;
			XElement root = new XElement("root",
				new XElement("header", header),
				new XElement("version", this.version),
				new XElement("funcid", funcid),
				new XElement("devicelist"));
			XElement deviceList = root.Element("devicelist");
			foreach (SyncInfo syncInfo in this.SyncList)
			{
				XElement deviceElement = new XElement("device",
					new XAttribute("key", syncInfo.name),
					new XElement("ingroup", Convert.ToInt32(syncInfo.synced)));
				deviceList.Add(deviceElement);
			}
			string xml = root.ToString().Replace("<?xml version=\"1.0\" encoding=\"utf - 8\"?>", "");
			if (xml != null)
			{
				this.ctrl["L"] = xml;
			}
		}

		/// <summary>
		/// Sends a funcid 8 reset command to the Mainboard device, then re-reads capabilities and
		/// status so that DevList and SyncList match the new scan.
		/// </summary>
		public void RescanDevice()
		{
			string command = "<root><header>ASUS_AURA</header><version>1.0</version><funcid>8</funcid><device key=\"Mainboard\"><resetall/></device></root>";
			this.ctrl["L"] = command;
			this.QueryCap();
			this.QueryStatus();
		}

		/// <summary>
		/// Sends a funcid 14 command under key "1" rather than "L".
		/// </summary>
		public void FreezeService()
		{
			string command = "<root><header>ASUS_AURA</header><version>1.0</version><funcid>14</funcid></root>";
			this.ctrl["1"] = command;
		}

		/// <summary>
		/// Turning sync on marks every entry synced; turning it off clears every entry except the
		/// host, which keeps its value. Only SyncList is edited and SyncListChanged is not set, so
		/// nothing reaches the service until a caller sets the flag and calls CreateProfile.
		/// </summary>
		public void SyncSwitch(bool isSync)
		{
			foreach (SyncInfo syncInfo in this.SyncList)
			{
				if (!isSync)
				{
					if (syncInfo.name != this.getHostName())
					{
						syncInfo.synced = false;
					}
				}
				else
				{
					syncInfo.synced = true;
				}
			}
		}
	}
}
