/*
 * Checks a supplied master key value against the hash kept in the system settings, and returns
 * false when no settings record exists yet.
 */
using DataObjects.Model;
using Utils;

namespace EvviTia
{
    public class SecurityApi
    {
        /// <summary>
        /// Determines if hash of masterkey matches existing
        /// </summary>
        public bool MasterKeyIsValid(string masterkey)
        {
            var log = new Log("Masterkey is valid");

            //Check Master Key
            SystemSettings settings = new SystemSettings();
            var api = new SettingsApi();
            settings = api.GetManagerSettingsOrNull();
            if (settings == null)
            {
                return false;
            }

            // Ordinal string equality, so the argument must already match the stored hash exactly,
            // including case.
            return settings.MasterKeyHash == masterkey;
        }


    }
}
