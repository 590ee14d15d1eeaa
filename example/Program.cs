// Does the host's part: creates the loader for board 0, prints its progress events, drives one
// reason as the native loader does, and disposes the loader.
using System;
using torneTec.InterfaceDefinitions.PlatformManagement.PlatformInterfaces;
using torneTec.PlatformManagement.Loaders;

using (DS1006Loader loader = new DS1006Loader(0))
{
    ((IPNGLoaderProgress)loader).Progressed += (sender, e) =>
        Console.WriteLine("reason {0}: {1} {2} of {3}", e.Reason, e.Description, e.Progress, e.TotalSteps);

    IDsProgressHelper helper = loader;
    helper.StartProgress(1, 0, 40, "DS1006", "Loading application");
    helper.UpdateProgress(1, 10);
    helper.UpdateProgress(1, 20);
    helper.SetHeading(1, "Starting application");
    helper.UpdateProgress(1, 30);
    helper.StopProgress(1);
}
