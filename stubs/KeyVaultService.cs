// Stand-in for the maker's Cyvelio.KeyVault package (not served): each secret is the appSetting of its name.
using System.Configuration;

namespace Cyvelio.KeyVault
{
    public class KeyVaultService
    {
        public string GetSecret(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }
    }
}
