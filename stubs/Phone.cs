// Stand-ins for the Windows Phone services under Microsoft.Phone: device
// memory figures (the process's real ones), network state (the machine's real
// one), and the Marketplace tasks, which open nothing on a desktop.
using System;

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        public static object GetValue(string name)
        {
            switch (name)
            {
                case "ApplicationCurrentMemoryUsage":
                    return Environment.WorkingSet;
                case "DeviceTotalMemory":
                    return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            }
            return null;
        }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    public static class DeviceNetworkInformation
    {
        public static bool IsNetworkAvailable
        {
            get { return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public enum MarketplaceContentType
    {
        Applications,
        Music
    }

    public class MarketplaceDetailTask
    {
        public string ContentIdentifier;
        public MarketplaceContentType ContentType;

        /// <summary>
        /// Show only writes a line here; on a phone it opens the item's Marketplace page.
        /// </summary>
        public void Show()
        {
            Console.WriteLine("Marketplace stand-in: no page for " + ContentIdentifier + ".");
        }
    }

    public class MarketplaceReviewTask
    {
        public void Show()
        {
            Console.WriteLine("Marketplace stand-in: no review page.");
        }
    }
}

namespace Microsoft.Phone.Shell
{
}
