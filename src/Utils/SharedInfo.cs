using System;
using System.Collections.Generic;
using System.IO;

namespace Intel.DAL.MasterFrame.Utils
{
    /// <summary>
    /// Reads sharedinfo.txt, the "Key=Value" lines that register MasterFrame. The file stays open
    /// for reading until Dispose, so a registration can't rewrite it while it is in use.
    /// </summary>
    public class SharedInfo : IDisposable
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        readonly StreamReader _reader;

        public SharedInfo()
            : this(true)
        {
        }

        /// <summary>
        /// With throwIfNotRegistered false, a missing sharedinfo.txt gives empty values instead of a
        /// RegistrationException.
        /// </summary>
        public SharedInfo(bool throwIfNotRegistered)
        {
            string fileName = MfConfigurationManager.SharedInfoFileName;
            if (!File.Exists(fileName))
            {
                if (throwIfNotRegistered)
                {
                    throw new RegistrationException(string.Format("MasterFrame is not registered: '{0}' does not exist", fileName));
                }
                return;
            }

            _reader = new StreamReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read));
            string line;
            while ((line = _reader.ReadLine()) != null)
            {
                int idx = line.IndexOf('=');
                if (idx > 0)
                {
                    _values[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
                }
            }
        }

        public string MasterFrameExecutable
        {
            get { return this["MasterFrameExecutable"]; }
        }

        public string MasterFrameClientConnectionString
        {
            get { return this["MasterFrameClientConnectionString"]; }
        }

        string this[string key]
        {
            get
            {
                string value;
                return _values.TryGetValue(key, out value) ? value : string.Empty;
            }
        }

        public void Dispose()
        {
            if (_reader != null)
            {
                _reader.Dispose();
            }
        }
    }
}
