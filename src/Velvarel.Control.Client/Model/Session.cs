/*
 * Plain data holder of strings and one flag with a parameterless constructor and no behaviour;
 * each property starts null or false.
 */
namespace Velvarel.Control.Client.Model
{
    public class Session
    {
        public Session() { }

        public string Email { get; set; }

        public string Password { get; set; }

        public bool Durable { get; set; }

        public string Version { get; set; }

        public string ReturnUrl { get; set; }

        public string VelvarelTrialPageUrl { get; set; }

        public string DownloadUrl { get; set; }
    }
}
