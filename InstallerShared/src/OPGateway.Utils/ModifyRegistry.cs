using Microsoft.Win32;

namespace Galbemex.Services.OPGateway.Utils
{
    public class ModifyRegistry
    {
        /// <summary>
        /// The key path under HKEY_LOCAL_MACHINE.
        /// </summary>
        public string SubKey { get; set; }

        /// <summary>
        /// The value as text, or null when the key or the value is missing.
        /// </summary>
        public string Read(string valueName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(SubKey))
            {
                return key?.GetValue(valueName)?.ToString();
            }
        }
    }
}
