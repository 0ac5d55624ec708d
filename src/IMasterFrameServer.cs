using Intel.Composite.Interface;

namespace Intel.DAL.MasterFrame
{
    /// <summary>
    /// The MasterFrame host's root object, published under the object URI of the connection string.
    /// </summary>
    public interface IMasterFrameServer
    {
        IServiceRegistry ServiceRegistry { get; }
    }
}
