using System;
using System.Collections.Generic;

namespace PairingToolGuiClient.Utilities
{
    /// <summary>
    /// The argument that the browser login hands the app, a link whose query holds access_token,
    /// refresh_token and username; executing it logs in (OBR mode).
    /// </summary>
    public class CommandParser
    {
        public string AccessToken { get; }
        public string RefreshToken { get; }
        public string Username { get; }

        private CommandParser(string accessToken, string refreshToken, string username)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            Username = username;
        }

        public static CommandParser Parse(string argument)
        {
            var fields = new Dictionary<string, string>();
            // With no '?', IndexOf gives -1, so the whole argument is read as the query.
            int query = argument.IndexOf('?');
            foreach (string pair in argument.Substring(query + 1).Split('&'))
            {
                // Splitting at the first '=' only keeps any '=' in the value, e.g. "abc==" stays
                // whole; pairs with no '=' are dropped.
                string[] field = pair.Split(new[] { '=' }, 2);
                if (field.Length == 2)
                {
                    // A repeated name keeps its last value. '+' is not turned into a space.
                    fields[field[0]] = Uri.UnescapeDataString(field[1]);
                }
            }

            return new CommandParser(Field(fields, "access_token"), Field(fields, "refresh_token"), Field(fields, "username"));
        }

        private static string Field(Dictionary<string, string> fields, string name)
        {
            // Missing or empty fields throw, so Parse never returns a partial login.
            if (!fields.TryGetValue(name, out string value) || value.Length == 0)
            {
                throw new ArgumentException($"The login argument lacks {name}.");
            }
            return value;
        }

        public void Execute()
        {
            Global.Login(AccessToken, RefreshToken, Username);
        }
    }
}
