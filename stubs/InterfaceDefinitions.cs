// Stand-in for the platform-management host's interface definitions, which can't be had here:
// only the types and members that the loader uses.
using System;

namespace torneTec.InterfaceDefinitions.PlatformManagement.PlatformInterfaces
{
    public interface IPNGLoader
    {
    }

    public interface IPNGLoader2
    {
    }

    public interface IPNGLoaderProgress
    {
        event EventHandler<PNGLoaderEventArgs> Progressed;
    }

    public class PNGLoaderEventArgs : EventArgs
    {
        public int Reason { get; set; }

        public int Progress { get; set; }

        public int TotalSteps { get; set; }

        public string Description { get; set; }
    }
}

namespace torneTec.InterfaceDefinitions.PlatformManagement.ClibAccess
{
    public interface IClibPlatformInfo
    {
        int BoardIndex { get; }
    }
}
