/*
 * Implements those remote calls over HTTP with JSON bodies. Both token calls build a TokenRequest
 * with the application key pair plus either the code or the refresh token. They share
 * PostForToken, which posts that request, reads the TokenResponse and splits out the access token,
 * the refresh token and a formatted expiry. GetData sends a GET with the token in an access-token
 * header and returns the raw response text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace ConnectorTotalSynergy
{
    public class TotalSynergyService : ITotalSynergyService
    {
        /// <summary>
        /// Day without a leading zero, two-digit month, four-digit year, and a 12-hour clock with
        /// an AM/PM designator. It is applied with the invariant culture, so the text does not
        /// depend on the machine's locale.
        /// </summary>
        private readonly string _date_format = "d/MM/yyyy h:mm:ss tt";

        public string GetToken(string application_public_key, string application_private_key, string token_url, string token_code, out string token_expiry, out string refresh_token)
        {
            return PostForToken(token_url, new TokenRequest { publicKey = application_public_key, privateKey = application_private_key, code = token_code }, out token_expiry, out refresh_token);
        }

        public string RefreshToken(string application_public_key, string application_private_key, string refresh_token_url, string refresh_token, out string token_expiry, out string new_refresh_token)
        {
            return PostForToken(refresh_token_url, new TokenRequest { publicKey = application_public_key, privateKey = application_private_key, refreshToken = refresh_token }, out token_expiry, out new_refresh_token);
        }

        public string GetData(string url, string token)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Accept = "application/json";
            request.Headers.Add("access-token", token);
            // GetResponse throws a WebException on an error status, so failures reach the caller
            // as exceptions rather than as returned text.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private string PostForToken(string url, TokenRequest token_request, out string token_expiry, out string refresh_token)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = "application/json";
            // The body must be fully written and the writer disposed before GetResponse is called,
            // because disposing closes the request stream.
            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(JsonConvert.SerializeObject(token_request));
            }
            TokenResponse root;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                root = JsonConvert.DeserializeObject<TokenResponse>(reader.ReadToEnd());
            }
            // The expiry is converted to UTC before formatting, so the stored string has no offset
            // attached.
            token_expiry = root.expiry.ToUniversalTime().ToString(_date_format, CultureInfo.InvariantCulture);
            refresh_token = root.refreshToken;
            return root.accessToken;
        }
    }
}
