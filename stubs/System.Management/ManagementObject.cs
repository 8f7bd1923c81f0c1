// Stand-in for WMI's ManagementObject (Mono's System.Management throws NotImplementedException).
// It answers only what EncodingClass asks: the FreeSpace of "win32_logicaldisk.deviceid=\"X\"",
// taken from the mounted drive whose root is the longest prefix of X.
using System;
using System.IO;

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        private string _deviceid;
        private long _freespace;

        public ManagementObject(string path)
        {
            _deviceid = path.Split('"')[1];
        }

        public void Get()
        {
            DriveInfo found = null;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                string root = drive.RootDirectory.FullName;
                if (_deviceid.StartsWith(root) && (found == null || root.Length > found.RootDirectory.FullName.Length))
                {
                    found = drive;
                }
            }
            _freespace = found.AvailableFreeSpace;
        }

        public object this[string propertyName]
        {
            get { return _freespace; }
        }

        public void Dispose()
        {
        }
    }
}
