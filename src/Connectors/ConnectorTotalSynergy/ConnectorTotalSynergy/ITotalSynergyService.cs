/*
 * Declares the remote calls: exchange a code for an access token, renew it with a refresh token,
 * and fetch data with a token.
 */
namespace ConnectorTotalSynergy
{
    public interface ITotalSynergyService
    {
        string GetToken(string application_public_key, string application_private_key, string token_url, string token_code, out string token_expiry, out string refresh_token);

        string RefreshToken(string application_public_key, string application_private_key, string refresh_token_url, string refresh_token, out string token_expiry, out string new_refresh_token);

        string GetData(string url, string token);
    }
}
