// Stand-in for the device connector COM library (DeviceConnectorLib): the kinds of change that the
// device manager reports for a device. The same kinds go by two sets of names; names that mean the
// same change share one value.
namespace DeviceConnectorLib
{
    public enum NMDevS_EVENT_TYPE
    {
        NMDevS_EVENT_ADD = 1,
        NMDevS_EVENT_INSERT = 2,
        NMDevS_EVENT_REMOVE = 3,
        NMDevS_EVENT_FORCEDREMOVE = 4,
        NMDevS_EVENT_MODIFY = 5,
        NMDevS_IP_CHANGED = 6,
        NMDevS_DEVICE_UPDATE_COMPLETE = 7,
        NMDevS_DEVICE_ADDED = NMDevS_EVENT_ADD,
        NMDevS_DEVICE_REMOVED = NMDevS_EVENT_REMOVE,
    }
}
