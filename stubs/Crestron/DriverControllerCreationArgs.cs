// Stand-in for the Crestron host: what the host hands a driver when it creates it. Not the host's code.
namespace Crestron.DeviceDrivers.EntityModel
{
    public class DriverControllerCreationArgs
    {
    }
}
