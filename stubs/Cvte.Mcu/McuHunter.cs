// Stand-in for Cvte.Mcu, the touch frame's micro-controller detector. No such device is on these
// machines, so it finds none.
namespace Cvte.Mcu
{
    public class McuDevice
    {
        public int Vid { get; }
        public int Pid { get; }
    }

    public static class McuHunter
    {
        public static McuDevice? DetectedMcu => null;

        public static bool FindMcu() => false;
    }
}
