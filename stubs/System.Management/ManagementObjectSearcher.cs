using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    /// <summary>
    /// Stand-in for Windows Management Instrumentation, which only exists on Windows. It answers
    /// "Select * from Win32_SerialPort" from the plain text file that the environment variable
    /// WIN32_SERIALPORT names, one port a line as DeviceID=Name; unset, there are no ports.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// The query is taken as given: GetDeviceName's is the only one asked.
        /// </summary>
        public ManagementObjectSearcher(String query)
        {
        }

        public ManagementObjectCollection Get()
        {
            var ports = new ManagementObjectCollection();
            String file = Environment.GetEnvironmentVariable("WIN32_SERIALPORT");
            if (file != null)
            {
                foreach (String line in File.ReadAllLines(file))
                {
                    int split = line.IndexOf('=');
                    if (split >= 0)
                    {
                        ports.Add(new ManagementObject(line.Substring(0, split), line.Substring(split + 1)));
                    }
                }
            }
            return ports;
        }

        /// <summary>
        /// The stand-in holds nothing to release, here and in the types below.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One Win32_SerialPort of the stand-in, with its DeviceID and Name properties.
    /// </summary>
    public class ManagementObject : IDisposable
    {
        private Dictionary<String, Object> properties = new Dictionary<String, Object>();

        public ManagementObject(String deviceId, String name)
        {
            properties["DeviceID"] = deviceId;
            properties["Name"] = name;
        }

        public Object this[String propertyName]
        {
            get { return properties[propertyName]; }
        }

        public void Dispose()
        {
        }
    }
}
