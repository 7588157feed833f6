// Stand-in for the device registration with the Microsoft account sign-in service, which is not
// rebuilt here. It registers nothing: it makes a device user name and password once per process
// and hands the same credentials back on every later call.
using System;
using System.ServiceModel.Description;

namespace Solralia.Maplytics.BatchGeocoding
{
    public static class DeviceIdManager
    {
        private static readonly object Sync = new object();
        private static ClientCredentials _device;

        public static ClientCredentials LoadOrRegisterDevice()
        {
            lock (Sync)
            {
                if (_device == null)
                {
                    _device = new ClientCredentials();
                    _device.UserName.UserName = "device" + Guid.NewGuid().ToString("N");
                    _device.UserName.Password = Guid.NewGuid().ToString("N");
                }
                return _device;
            }
        }
    }
}
