namespace Intel.DAL.MasterFrame
{
    public interface IReadMasterFrameConfig
    {
        /// <summary>
        /// The appSettings value of MasterFrame.config under the key, or null when it is not set.
        /// </summary>
        string ReadAppSettings(string key);
    }
}
