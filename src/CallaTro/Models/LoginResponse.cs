namespace CallaTro.Models
{
    /// <summary>
    /// The login answer: {"status": "success", "data": {"token": ..., "vpn_username": ...}}.
    /// </summary>
    public class LoginResponse
    {
        public string status { get; set; }
        public UserInformation data { get; set; }
    }
}
