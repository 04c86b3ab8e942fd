// Stand-in for WMI, which Mono lacks: System.Management.ManagementObject over the local file system,
// with only the members the site calls. Compiled into the site's assembly in place of Mono's.
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementObject : IDisposable
	{
		readonly string path;
		readonly Hashtable properties = new Hashtable();

		public ManagementObject(string scope, string path, object options)
		{
			this.path = path;
		}

		/// <summary>
		/// Win32_LogicalDisk.DeviceID="X" reads the drive whose root is X plus the directory
		/// separator; any other object is not known and throws.
		/// </summary>
		public void Get()
		{
			Match disk = Regex.Match(path, "^Win32_LogicalDisk\\.DeviceID=\"(.*)\"$");
			if (!disk.Success)
				throw new InvalidOperationException("Not found: " + path);
			DriveInfo drive = new DriveInfo(disk.Groups[1].Value + Path.DirectorySeparatorChar);
			properties["Size"] = drive.TotalSize;
			properties["FreeSpace"] = drive.AvailableFreeSpace;
		}

		public object this[string propertyName]
		{
			get { return properties[propertyName]; }
		}

		public void Dispose()
		{
		}
	}
}
