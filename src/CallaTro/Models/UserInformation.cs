using System;
using System.IO;
using System.Threading.Tasks;
using CallaTro.Helpers;
using Newtonsoft.Json;
using garriRix.Helpers;

namespace CallaTro.Models
{
    /// <summary>
    /// Serialized as a whole by Json.NET, so every public property, including both passwords, is
    /// written to the file.
    /// </summary>
    public class UserInformation
    {
        //This object stores all of our Session Information
        private String _token;
        private String _vpn_username;
        private String _vpn_password;
        private int _vpn_max_connections;
        private bool _vpn_enabled;
        private String _username;
        private String _password;
        private bool _is_trial_account;

        public String token { get => _token; set => _token = value; }
        public String vpn_username { get => _vpn_username; set => _vpn_username = value; }
        public String vpn_password { get => _vpn_password; set => _vpn_password = value; }
        public int vpn_max_connections { get => _vpn_max_connections; set => _vpn_max_connections = value; }
        public bool vpn_enabled { get => _vpn_enabled; set => _vpn_enabled = value; }
        public String username { get => _username; set => _username = value; }
        public String password { get => _password; set => _password = value; }
        public bool is_trial_account { get => _is_trial_account; set => _is_trial_account = value; }

        /// <summary>
        /// Throws if the file is missing or unreadable; nothing here catches it.
        /// </summary>
        public static UserInformation GetCurrentUserInfo()
        {
            string jsonString = "";
            //Global Location
            string path = Path.Combine(Settings.userInfoPath);
            using (StreamReader sr = new StreamReader(path))
            {
                jsonString = sr.ReadToEnd();
                // Must undo exactly what SaveUserInfo applied with Encryption.Encode, or
                // deserialization fails.
                jsonString = Encryption.Decode(jsonString);
                return JsonConvert.DeserializeObject<UserInformation>(jsonString);
            }
        }

        /// <summary>
        /// Returns false instead of throwing, after logging the error, so callers must check the
        /// result.
        /// </summary>
        public async Task<bool> SaveUserInfo()
        {
            try
            {
                var jsonString = JsonConvert.SerializeObject(this);
                // Encode runs after serializing, so the file never holds the plain JSON.
                jsonString = Encryption.Encode(jsonString);
                //Save to the file system, because this is a windows service, save all data in one shared location, that way we dont have to worry about which user logged in
                //with the User Interface
                //Global Location
                string path = Path.Combine(Settings.userInfoPath);
                //Make sure directory exists before saving
                if (!Directory.Exists(Path.GetDirectoryName(path)))
                {
                    // StreamWriter does not create missing folders, so the write would fail
                    // without this.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }

                // Overwrites any existing file, so only the latest session is kept.
                using (var sw = new StreamWriter(path))
                {
                    sw.WriteLine(jsonString);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrorToLog(ex);
                return false;
            }
        }
    }
}
