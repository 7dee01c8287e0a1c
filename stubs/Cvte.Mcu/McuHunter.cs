// Stand-in for Cvte.Mcu, the touch frame's micro-controller detector. No such device is on these
// machines, so it finds none.
namespace Cvte.Mcu
{
    public class McuDevice
    {
        public int Vid { get; init; }
        public int Pid { get; init; }
    }

    public static class McuHunter
    {
        public static McuDevice? DetectedMcu { get; private set; }

        public static bool FindMcu() => DetectedMcu is not null;
    }
}
