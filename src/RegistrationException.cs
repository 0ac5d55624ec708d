using System;

namespace Intel.DAL.MasterFrame
{
    /// <summary>
    /// MasterFrame is not registered on this machine, or its registration names what isn't there.
    /// </summary>
    public class RegistrationException : ApplicationException
    {
        public RegistrationException(string message)
            : base(message)
        {
        }
    }
}
