namespace Intel.DAL.MasterFrame
{
    /// <summary>
    /// A service that describes the host's services; a host may offer none.
    /// </summary>
    public interface IServiceInfo
    {
    }
}
