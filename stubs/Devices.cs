// Stand-in for Microsoft.Devices (the phone's vibration motor and, named only in
// a using line, its sensors). A desktop has no such device: Start does nothing.
using System;

namespace Microsoft.Devices
{
    public class VibrateController
    {
        public static VibrateController Default { get; } = new VibrateController();

        public void Start(TimeSpan duration)
        {
        }
    }
}

namespace Microsoft.Devices.Sensors
{
}
