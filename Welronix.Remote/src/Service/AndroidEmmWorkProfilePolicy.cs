/*
 * Android EMM work profile policy choices: enrolling devices, all devices or no devices.
 */
using Welronix.Remote.Google.AndroidEMM;
using Welronix.Remote.Google.AndroidEMM.Enterprises;

namespace Welronix.Remote.Service
{
    public enum AndroidEmmWorkProfilePolicy {
        EnrollingDevices,
        AllDevices,
        NoDevices
    }
}
