/*
 * Tracks attach and removal of one USB bridge model through WMI. Each bridge is reported as a key
 * made of the motherboard serial, a colon, and the part of the device ID after the fixed VID/PID
 * string. The constructor reads the serial, then starts one watcher for USB controller-device
 * creation and one for deletion; each event whose dependent device ID holds the VID/PID fires the
 * attach or remove handler. SearchBridgeDevice builds keys the same way from the USB hubs present
 * at startup, so startup results and later events can be matched. The finalizer stops both
 * watchers.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Shared;

namespace TouchController
{
    /// <summary>
    /// Event Argument class for Bridge Info
    /// </summary>
    public class BridgeInfoEventArgs : EventArgs
    {
        /// <summary>
        /// BridgeInfo
        /// </summary>
        public string BridgeInfo { get; set; }
    }

    /// <summary>
    /// USB Monitor class to monitor the bridge connection status
    /// </summary>
    public class USBMonitor
    {
        /// <summary>
        /// Null when that watcher could not be set up; the other watcher may still run.
        /// </summary>
        private ManagementEventWatcher _usbWatcher1;
        private ManagementEventWatcher _usbWatcher2;

        private string _serial;

        /// <summary>
        /// Public delegate fields rather than events; they are invoked on the thread that raises
        /// the WMI event, not on the caller's thread.
        /// </summary>
        public EventHandler<BridgeInfoEventArgs> BridgeAttachEventHandler;
        public EventHandler<BridgeInfoEventArgs> BridgeRemoveEventHandler;

        Dictionary<string, string> IDList = new Dictionary<string, string>();

        /// <summary>
        /// USBMonitor
        /// </summary>
        public USBMonitor()
        {
            // The serial is read before the watchers start, because every key built by the event
            // handler begins with it.
            _serial = ReadSerialNumber();
            _usbWatcher1 = HookupUSBEvent("__InstanceCreationEvent");
            _usbWatcher2 = HookupUSBEvent("__InstanceDeletionEvent");
        }

        /// <summary>
        /// desctructor for USBMonitor
        /// </summary>
        ~USBMonitor()
        {
            if (_usbWatcher1 != null)
            {
                _usbWatcher1.Stop();
                _usbWatcher1 = null;
            }
            if (_usbWatcher2 != null)
            {
                _usbWatcher2.Stop();
                _usbWatcher2 = null;
            }
        }

        private ManagementEventWatcher HookupUSBEvent(string eventName)
        {
            ManagementEventWatcher wMIUIHandleCreationWatcher = null;

            try
            {
                ManagementScope Scope = new ManagementScope("root\\CIMV2");
                Scope.Options.EnablePrivileges = true;

                WqlEventQuery Query = new WqlEventQuery();
                Query.EventClassName = eventName;
                Query.Condition = @"TargetInstance ISA 'Win32_USBControllerdevice'";
                // WMI polls for these instance events once per second, so a plug or unplug can be
                // reported up to about a second late.
                Query.WithinInterval = new TimeSpan(0, 0, 1);

                wMIUIHandleCreationWatcher = new ManagementEventWatcher(Scope, Query);
                wMIUIHandleCreationWatcher.EventArrived += new EventArrivedEventHandler(USBEventHandler);
                wMIUIHandleCreationWatcher.Start();
            }
            catch (Exception ex)
            {
                Logger.AddError("Usb monitor error: {0}", ex.Message);

                // On failure the error is logged and null is returned instead of throwing, so
                // construction still completes.
                if (wMIUIHandleCreationWatcher != null)
                {
                    wMIUIHandleCreationWatcher.Stop();
                    wMIUIHandleCreationWatcher = null;
                }
            }

            return wMIUIHandleCreationWatcher;
        }

        private void USBEventHandler(object sender, EventArrivedEventArgs e)
        {
            try
            {
                ManagementBaseObject o = (ManagementBaseObject)e.NewEvent["TargetInstance"];
                {
                        if (o.ClassPath.ClassName == "Win32_USBControllerDevice")
                        {
                            // Dependent holds the path of the USB device attached to the
                            // controller, including its device ID.
                            string guid = (string)o["Dependent"];
                            if (guid.Contains("VID_0B6A&PID_2305"))
                            {
                                // Backslashes and quotes are stripped before splitting on the
                                // VID/PID text. For example, USB\VID_0B6A&PID_2305\1234 becomes
                                // USBVID_0B6A&PID_23051234, splits into USB and 1234, and yields
                                // the key serial:1234. If nothing precedes or follows the VID/PID
                                // text, id[1] is missing and the exception is logged.
                                string[] id = guid.Replace("\\", "").Replace("\"", "").Split(new string[] { "VID_0B6A&PID_2305" }, StringSplitOptions.RemoveEmptyEntries);

                                string key = _serial + ":" + id[1];
                                // The event class, not the instance, tells attach from removal.
                                if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
                                {
                                    if (BridgeAttachEventHandler != null)
                                    {
                                        BridgeAttachEventHandler(this, new BridgeInfoEventArgs() { BridgeInfo = key });
                                    }
                                }
                                else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
                                {
                                    if (BridgeRemoveEventHandler != null)
                                    {
                                        BridgeRemoveEventHandler(this, new BridgeInfoEventArgs() { BridgeInfo = key });
                                    }
                                }
                            }
                        }

                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Usb event handler error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Search for the attached bridge device on start up
        /// return value is the list of bridge info of the attached bridge device
        /// </summary>
        /// <returns>list of the bridge info </returns>
        public List<String> SearchBridgeDevice()
        {
            List<String> devList = new List<String>();

            using (ManagementObjectSearcher myUSBSeacher = new ManagementObjectSearcher("Select * From Win32_USBHub"))
            {
                 ManagementObjectCollection myUSBDevices = myUSBSeacher.Get();

                foreach (ManagementBaseObject myUSBDevice in myUSBDevices)
                {
                    // Hubs are matched by DeviceID only, with no Contains check; a string without
                    // the VID/PID text splits into one part and is skipped by the length test.
                    String deviceSerial = myUSBDevice.GetPropertyValue("DeviceID") as string;
                    if (!string.IsNullOrEmpty(deviceSerial))
                    {
                        string[] id = deviceSerial.Replace("\\", "").Replace("\"", "").Split(new string[] { "VID_0B6A&PID_2305" }, StringSplitOptions.RemoveEmptyEntries);
                        if (id.Length == 2)
                        {
                            string key = _serial + ":" + id[1];
                            devList.Add(key);
                        }
                     }
                }
            }

            return devList;
           
        }

        public static string ReadSerialNumber()
        {
            // Returns the first non-empty baseboard serial; when none is found, the fixed text
            // Serial is used so keys still form.
            ManagementObjectSearcher baseBoardMoSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_baseboard");

            ManagementObjectCollection baseBoardMoCollection = baseBoardMoSearcher.Get();

            foreach (ManagementBaseObject baseBoardMo in baseBoardMoCollection)
            {
                String str = baseBoardMo.GetPropertyValue("SerialNumber") as string;
                if (!string.IsNullOrEmpty(str))
                {
                    return str;
                }
            }

            return "Serial";
            
        }
    }
}
