/*
 * Saves and loads the sign-in token per user. On macOS each read and write runs the security tool
 * against a Keychain entry keyed by account and service. On other platforms the token is encrypted
 * with DPAPI for the current user and kept as base64 in a single "token" setting, so the account
 * argument is not used there.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace LorviRa.Rhino
{
    /// <summary>
    /// Stores the bearer token where each OS wants secrets to live:
    /// Keychain on mac, DPAPI (per Windows user) everywhere else.
    /// </summary>
    internal static class TokenStore
    {
        const string Service = "LorviRa for Rhino";
        /// <summary>
        /// Must be the same for Protect and Unprotect, or Unprotect throws and Read returns empty.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LorviRa.Rhino.v1");

        static bool IsMac => System.Runtime.InteropServices.RuntimeInformation
            .IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX);

        public static string Read(global::Rhino.PersistentSettings settings, string account)
        {
            try
            {
                // The -w flag prints only the password, and a failed lookup comes back as null and
                // becomes empty.
                if (IsMac)
                    return Keychain("find-generic-password", "-a", account, "-s", Service, "-w") ?? "";
                string blob = settings.GetString("token", "");
                if (string.IsNullOrEmpty(blob)) return "";
                byte[] raw = ProtectedData.Unprotect(Convert.FromBase64String(blob), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static void Write(global::Rhino.PersistentSettings settings, string account, string token)
        {
            if (IsMac)
            {
                // Delete-then-add handles both first write and updates.
                Keychain("delete-generic-password", "-a", account, "-s", Service);
                // An empty token leaves the entry deleted, which is how signing out works.
                if (!string.IsNullOrEmpty(token))
                    Keychain("add-generic-password", "-a", account, "-s", Service, "-w", token, "-U");
                return;
            }
            // On other platforms, an empty token clears the stored setting instead of encrypting
            // an empty string.
            if (string.IsNullOrEmpty(token))
            {
                settings.SetString("token", "");
                return;
            }
            byte[] raw = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser);
            settings.SetString("token", Convert.ToBase64String(raw));
        }

        /// <summary>Runs /usr/bin/security with an argv. No shell, so nothing is interpolated.</summary>
        static string Keychain(params string[] args)
        {
            try
            {
                var psi = new ProcessStartInfo("/usr/bin/security")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                // Rhino targets .NET Framework; ProcessStartInfo.ArgumentList isn't there.
                // Args are quoted well enough that embedded values can't break out.
                var sb = new StringBuilder();
                // Each argument is wrapped in quotes with backslashes and quotes escaped, so ab"c
                // becomes "ab\"c".
                foreach (var a in args)
                    sb.Append(' ').Append('"').Append(a.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
                psi.Arguments = sb.ToString().Trim();
                using (var p = Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    // Returns trimmed output only when the exit code is zero, and null on any
                    // other code or exception.
                    return p.ExitCode == 0 ? output.Trim() : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
