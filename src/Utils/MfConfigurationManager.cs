using System;
using System.IO;

namespace Intel.DAL.MasterFrame.Utils
{
    /// <summary>
    /// Where MasterFrame is registered: the folder that holds sharedinfo.txt and MasterFrame.config.
    /// </summary>
    public static class MfConfigurationManager
    {
        /// <summary>
        /// The MASTERFRAME_REGISTERED_LOCATION environment variable, read on each use; otherwise a
        /// "MasterFrame" folder under the common application data folder.
        /// </summary>
        public static string MasterFrameRegisteredLocation
        {
            get
            {
                string location = Environment.GetEnvironmentVariable("MASTERFRAME_REGISTERED_LOCATION");
                if (string.IsNullOrEmpty(location))
                {
                    location = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MasterFrame");
                }
                return location;
            }
        }

        public static string MasterFrameConfigFileName
        {
            get { return Path.Combine(MasterFrameRegisteredLocation, "MasterFrame.config"); }
        }

        public static string SharedInfoFileName
        {
            get { return Path.Combine(MasterFrameRegisteredLocation, "sharedinfo.txt"); }
        }
    }
}
