// Stand-in for OpenTK.Audio.OpenAL, written for this project from the callers in src/ (Audio.cs).
// There is no sound device here: the device query answers a fixed stand-in device name.
namespace OpenTK.Audio.OpenAL
{
    public readonly struct ALCDevice
    {
        public static readonly ALCDevice Null = new(IntPtr.Zero);

        public readonly IntPtr Handle;

        public ALCDevice(IntPtr handle) => Handle = handle;
    }
}

namespace OpenTK.Audio.OpenAL.ALC
{
    public enum StringName
    {
        DefaultDeviceSpecifier,
        DefaultAllDevicesSpecifier,
    }

    public static class ALC
    {
        public const string StandInDeviceName = "Stand-in silent device";

        public static string GetString(ALCDevice device, StringName name) => StandInDeviceName;
    }
}
