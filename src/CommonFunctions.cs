/*
 * Collects helpers for the updater: INI reads and writes through the Win32 profile APIs, P/Invoke
 * entry points into the native flashing library, and a WMI battery query. readversionini maps a
 * fixed set of setting names to INI sections and keys, returning the stored text. battery reports
 * the charge percentage, or -1 when none is found.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WELVINOR
{
    class CommonFunctions
    {
        /// <summary>
        /// These are the Unicode variants. The wrappers below discard the return values, so
        /// failures are never reported to callers.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WritePrivateProfileString(string sectionName, string keyName, string keyValue, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetPrivateProfileString(string sectionName, string keyName, string defaultReturnString, StringBuilder returnString, int returnStringLength, string filePath);

        /// <summary>
        /// With no CharSet the ANSI variant is used, so the buffer receives single-byte section
        /// names, each null-terminated, with an extra null at the end.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileSectionNames(byte[] lpszReturnBuffer, int nSize, string lpFileName);

        public void WriteProfile(string sectionName, string keyName, string keyValue, string filePath)
        {
            WritePrivateProfileString(sectionName, keyName, keyValue, filePath);
        }

        /// <summary>
        /// The result arrives in returnString; a value longer than returnStringLength minus one
        /// characters is truncated by the API.
        /// </summary>
        public void GetProfile(string sectionName, string keyName, string defaultReturnString, StringBuilder returnString, int returnStringLength, string filePath)
        {
            GetPrivateProfileString(sectionName, keyName, defaultReturnString, returnString, returnStringLength, filePath);
        }

        public void GetAllSection(byte[] lpszReturnBuffer, int nSize, string lpFileName)
        {
            GetPrivateProfileSectionNames(lpszReturnBuffer, nSize, lpFileName);
        }

        /// <summary>
        /// Each recognised name reads one fixed section and key with default "0", so a missing
        /// file, section or key yields "0". An unrecognised name returns the literal "NULL" without
        /// reading the file. Names must match exactly, including case and spacing, such as "Verdor"
        /// or "SKU name".
        /// </summary>
        public string readversionini(string settingName, string inipath)
        {
            // A capacity of 255 matches the size passed to every read, which limits values to 254
            // characters.
            StringBuilder str = new StringBuilder(255);
            switch (settingName)
            {
                case "Version":
                    GetProfile("ROGKBFWUpdate", "Version", "0", str, 255, inipath);
                    return str.ToString();

                case "PID":
                    GetProfile("DEVICE", "PID", "0", str, 255, inipath);
                    return str.ToString();

                case "Verdor":
                    GetProfile("VENDOR", "From", "0", str, 255, inipath);
                    return str.ToString();

                case "SKU name":
                    GetProfile("SKU_NAME_COMPARE", "NUM", "0", str, 255, inipath);
                    return str.ToString();

                case "Gamepad device":
                    GetProfile("SPECIAL_DEVICE", "GAMEPAD", "0", str, 255, inipath);
                    return str.ToString();

                case "Debug":
                    GetProfile("DEBUG", "NUMBER", "0", str, 255, inipath);
                    return str.ToString();

                case "Main bin name":
                    GetProfile("MAINBIN", "NAME", "0", str, 255, inipath);
                    return str.ToString();

                case "Force update":
                    GetProfile("FORCE", "ForceUpdate", "0", str, 255, inipath);
                    return str.ToString();
                case "Aging mode":
                    GetProfile("AGING", "Aging mode", "0", str, 255, inipath);
                    return str.ToString();
                default:
                    return "NULL";
            }
        }
    }

    /// <summary>
    /// The kinds of device that MainWindow's venderID holds; -1 means none was found.
    /// </summary>
    enum FlashDetails
    {
        OEM,
        I2load
    }

    /// <summary>
    /// Static cdecl P/Invoke declarations into the native flashing library; methods taking byte[]
    /// expect a buffer that the caller allocates and the library fills.
    /// </summary>
    class Flash
    {
        #region
        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OEM_MainUpdateTask(string path);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetKBType(int device);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetVenderID();

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "OEM_GetASUSDevice")]
        public static extern bool OEM_GetBRIVERIADevice(int checktype, int device);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool TestMode(int checktype);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool OEM_GetITEDevice(int checktype);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern void OEM_GetFWVersion(byte[] fwver);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern void OEM_GetMainFWVersion(byte[] fwver);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void OEM_MainSwitchToRom();

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void OEM_PreupdateStatus(byte[] Pstatus);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OEM_FlashStatus();

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OEM_FlashStatusPsnt();

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OEM_FlashProgress(int status);

        [DllImport("OEM_Library.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void OEM_FlashReset();

        #endregion

        /// <summary>
        /// Queries WMI Win32_Battery and returns EstimatedChargeRemaining as an int; -1 means no
        /// battery instance or an unparsable value. With several batteries, the last one enumerated
        /// wins; for example, a single battery reporting 85 returns 85.
        /// </summary>
        public int battery()
        {
            int power = -1;
            using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(@"Select * FROM Win32_Battery"))
            using (System.Management.ManagementObjectCollection batteries = searcher.Get())
            {
                int chargeRemaining;
                foreach (System.Management.ManagementObject wmi in batteries)
                {
                    using (wmi)
                    {
                        foreach (System.Management.PropertyData pd in wmi.Properties)
                        {
                            if (pd.Name == "EstimatedChargeRemaining")
                            {
                                System.Console.WriteLine("estimate power");
                                if (int.TryParse(pd.Value.ToString(), out chargeRemaining)) power = chargeRemaining;
                            }
                        }
                    }
                }
            }
            return power;
        }
    }
}
