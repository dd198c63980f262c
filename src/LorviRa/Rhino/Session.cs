using System;
using Rhino;

namespace LorviRa.Rhino
{
    /// <summary>
    /// The single source of truth for account + configuration state. The token is cached
    /// in memory after the first read so macOS only prompts for Keychain access once per
    /// session rather than on every API call.
    /// </summary>
    public class Session
    {
        public const string ProductionUrl = "https://app.example";
        public const string StagingUrl = "https://staging.app.example";

        public static readonly Session Shared = new Session();

        public event Action Changed;

        static PersistentSettings Settings => LorviRaPlugin.Instance.Settings;

        /// <summary>The base URL requests go to. Switching to a different host signs out.</summary>
        public string BaseUrl
        {
            get => Settings.GetString("base_url", ProductionUrl);
            set
            {
                // Sign out before storing the new host. Account is built from BaseUrl, so once the
                // host changes the old host's token entry can no longer be addressed.
                SignOut();
                Settings.SetString("base_url", value);
                Changed?.Invoke();
            }
        }

        public bool IsStaging => BaseUrl.TrimEnd('/') != ProductionUrl;

        public string TopUpUrl => (IsStaging ? BaseUrl.TrimEnd('/') : ProductionUrl) + "/credits";

        public string Email
        {
            get => Settings.GetString("email", "");
            private set => Settings.SetString("email", value ?? "");
        }

        string _token;

        /// <summary>Read once, then served from memory.</summary>
        public string Token => _token ?? (_token = TokenStore.Read(Settings, Account));

        /// <summary>Keychain services don't have URLs, so scope the entry to one account per host.</summary>
        string Account => BaseUrl.TrimEnd('/') + "|" + Email;

        public bool SignedIn => !string.IsNullOrEmpty(Token);

        public bool IsAdmin
        {
            get => Settings.GetBool("is_admin", false);
            set => Settings.SetBool("is_admin", value);
        }

        /// <summary>Admins get model choice. Everyone else gets the default model.</summary>
        public string Tier
        {
            // Non-admins always get the fixed tier, whatever value is stored under "tier".
            get => IsAdmin ? Settings.GetString("tier", "claude_opus_5_5_subscription") : "gpt_6_astra_openai";
            set => Settings.SetString("tier", value ?? "gpt_6_astra_openai");
        }

        public Api Api => new Api(BaseUrl, Token);

        public void SignedInAs(string email, string token)
        {
            Email = email;
            _token = token;
            TokenStore.Write(Settings, Account, token);
            Changed?.Invoke();
        }

        public void SignOut()
        {
            // With no e-mail the key would be just "host|", so nothing is cleared in the store.
            if (!string.IsNullOrEmpty(Email)) TokenStore.Write(Settings, Account, "");
            _token = "";
            Changed?.Invoke();
        }
    }
}
