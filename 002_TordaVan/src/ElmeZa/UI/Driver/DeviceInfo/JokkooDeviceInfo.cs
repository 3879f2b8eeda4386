/*
 * Holds one device's Guid together with its USB vendor ID, product ID and instance ID.
 */
using System;

namespace ElmeZa.UI.Driver.DeviceInfo
{
	public class JokkooDeviceInfo
	{
		public Guid uid { get; set; }

		public int usbVendorID { get; set; }

		public int usbProductID { get; set; }

		public string usbDeviceInstanceID { get; set; }

		/// <summary>
		/// The USB fields start at 0, 0 and an empty string until a caller sets them.
		/// </summary>
		public JokkooDeviceInfo(Guid uid)
		{
			this.uid = uid;
			this.usbVendorID = 0;
			this.usbProductID = 0;
			this.usbDeviceInstanceID = string.Empty;
		}
	}
}
