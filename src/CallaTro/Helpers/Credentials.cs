/*
 * Stores two strings, salt and key, as Windows Credential Manager entries "tigerSalt" and
 * "tigerKey" through Simple.CredentialManager, and reads them back. SaveCredentials writes both
 * entries with enterprise persistence. GetCredentials returns true only when both entries exist
 * and hold non-empty values. RemoveCredentials deletes only the salt entry.
 */
using Simple.CredentialManager;
using System;

namespace CallaTro.Helpers
{
    public class Credentials
    {
        public string salt;
        public string key;

        public void SaveCredentials()
        {
            var salt = new Credential
            {
                Target = "tigerSalt",
                PersistenceType = PersistenceType.Enterprise,
                Username = "salt",
                Password = this.salt
            };
            this.salt = salt.Password;
            salt.Save();

            var key = new Credential
            {
                Target = "tigerKey",
                PersistenceType = PersistenceType.Enterprise,
                Username = "key",
                Password = this.key
            };
            this.key = key.Password;
            key.Save();
        }

        public Boolean GetCredentials()
        {
            var s = new Credential {Target = "tigerSalt"};
            if (!s.Exists()) return false;
            s.Load();
            if (String.IsNullOrEmpty(s.Password)) return false;
            // The salt field is set before the key is checked, so a false return can still leave
            // the salt field updated.
            salt = s.Password;


            var k = new Credential {Target = "tigerKey"};
            if (!k.Exists()) return false;
            k.Load();
            if (String.IsNullOrEmpty(k.Password)) return false;
            key = k.Password;

            return true;
        }

        public void RemoveCredentials()
        {
            var salt = new Credential {Target = "tigerSalt"};
            salt.Delete();
        }
    }
}
