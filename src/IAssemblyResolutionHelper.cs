namespace Intel.DAL.MasterFrame
{
    public interface IAssemblyResolutionHelper
    {
        /// <summary>
        /// Path of the named assembly as the host finds it, or null or empty when it has none.
        /// </summary>
        string GetAssemblyPathOnServer(string assemblyName);
    }
}
