// A stand-in for the identity provider: signs its tokens with an RS256 key made at start, and
// remembers the codes and tokens it has handed out.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace Keycloak;

/// <summary>What a code or token was issued for; UserID is null for a client's own token.</summary>
public sealed record Grant(string ClientID, string? UserID, DateTimeOffset ExpiresAt,
    string? RedirectURI = null, string? Nonce = null, string? CodeChallenge = null, string? Scope = null);

public sealed class Tokens
{
    private const int RefreshTokenLifespan = 1800;
    /// <summary>
    /// The key is made anew at each start and never stored, so tokens signed in an earlier run no
    /// longer verify; Keycloak keeps realm keys in its database.
    /// </summary>
    private readonly RSA _key = RSA.Create(2048);
    private readonly string _keyID = Guid.NewGuid().ToString("N");
    private readonly Dictionary<string, Grant> _codes = [];
    private readonly Dictionary<string, Grant> _accessTokens = [];
    private readonly Dictionary<string, Grant> _refreshTokens = [];
    private readonly Dictionary<string, Grant> _idTokens = [];

    public JsonObject Certificates()
    {
        var parameters = _key.ExportParameters(false);
        return new JsonObject
        {
            ["keys"] = new JsonArray(new JsonObject
            {
                ["kid"] = _keyID, ["kty"] = "RSA", ["alg"] = "RS256", ["use"] = "sig",
                ["n"] = WebEncoders.Base64UrlEncode(parameters.Modulus!),
                ["e"] = WebEncoders.Base64UrlEncode(parameters.Exponent!)
            })
        };
    }

    public string NewCode(Grant grant) => Remember(_codes, Guid.NewGuid().ToString("N"), grant);

    /// <summary>Each code is redeemed once.</summary>
    public Grant? RedeemCode(string code) => Take(_codes, code);

    /// <summary>Each refresh token is redeemed once; the answer carries a new one.</summary>
    public Grant? RedeemRefreshToken(string token) => Take(_refreshTokens, token);

    /// <summary>
    /// A token counts only while this process remembers it, found by lookup rather than by
    /// signature, whereas Keycloak checks an access token's signature and its session.
    /// </summary>
    public Grant? AccessToken(string token) => Find(_accessTokens, token);

    public Grant? IDToken(string token) => Find(_idTokens, token);

    /// <summary>Ends the user's session at the client: its refresh tokens stop working.</summary>
    public void EndSession(string clientID, string userID)
    {
        lock (_refreshTokens)
        {
            foreach (var token in _refreshTokens.Where(t => t.Value.ClientID == clientID && t.Value.UserID == userID).Select(t => t.Key).ToList())
                _refreshTokens.Remove(token);
        }
    }

    /// <summary>The token endpoint's answer for a user's grant, or for the client itself when user is null.</summary>
    public JsonObject Issue(string issuer, Realm realm, RealmClient client, RealmUser? user, string? nonce, string? scope)
    {
        var now = DateTimeOffset.UtcNow;
        var expiresAt = now.AddSeconds(realm.AccessTokenLifespan);
        // For a client's own token, sub is the client ID here, whereas Keycloak uses the ID of the
        // client's service-account user.
        var claims = new JsonObject
        {
            ["iss"] = issuer, ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = expiresAt.ToUnixTimeSeconds(),
            ["jti"] = Guid.NewGuid().ToString(), ["azp"] = client.ClientID,
            ["sub"] = user?.ID ?? client.ClientID,
            ["preferred_username"] = user?.Username ?? "service-account-" + client.ClientID
        };
        if (user != null)
        {
            claims["name"] = $"{user.FirstName} {user.LastName}".Trim();
            claims["given_name"] = user.FirstName;
            claims["family_name"] = user.LastName;
            claims["email"] = user.Email;
            claims["email_verified"] = user.EmailVerified;
            var organizations = new JsonArray(realm.Organizations.Where(o => o.Members.Contains(user.ID))
                .Select(o => (JsonNode)new JsonObject { ["name"] = o.Name, ["id"] = o.ID }).ToArray());
            if (organizations.Count > 0)
                claims["b3:organization"] = organizations;
        }

        var access = claims.DeepClone().AsObject();
        access["typ"] = "Bearer";
        access["aud"] = new JsonArray(client.Audience.Prepend("account").Select(a => (JsonNode)JsonValue.Create(a)!).ToArray());
        access["scope"] = scope ?? "profile email";
        access["realm_access"] = new JsonObject
        {
            ["roles"] = new JsonArray((user == null ? [] : realm.EffectiveRoles(user)).Select(r => (JsonNode)JsonValue.Create(r)!).ToArray())
        };
        var accessToken = Remember(_accessTokens, Sign(access), new Grant(client.ClientID, user?.ID, expiresAt));

        var answer = new JsonObject
        {
            ["access_token"] = accessToken, ["expires_in"] = realm.AccessTokenLifespan,
            ["token_type"] = "Bearer", ["scope"] = access["scope"]!.GetValue<string>()
        };
        if (user == null)
            return answer;

        // Refresh tokens here are opaque and single-use; Keycloak issues signed refresh tokens
        // and, unless the realm turns on refresh-token revocation, lets one be reused until it
        // expires.
        answer["refresh_token"] = Remember(_refreshTokens, Guid.NewGuid().ToString("N"),
            new Grant(client.ClientID, user.ID, now.AddSeconds(RefreshTokenLifespan), Nonce: nonce, Scope: scope));
        answer["refresh_expires_in"] = RefreshTokenLifespan;
        if (scope?.Split(' ').Contains("openid") == true)
        {
            var id = claims.DeepClone().AsObject();
            id["typ"] = "ID";
            id["aud"] = client.ClientID;
            if (nonce != null) id["nonce"] = nonce;
            answer["id_token"] = Remember(_idTokens, Sign(id), new Grant(client.ClientID, user.ID, now.AddSeconds(RefreshTokenLifespan)));
        }
        return answer;
    }

    private string Sign(JsonObject payload)
    {
        var header = new JsonObject { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = _keyID };
        var unsigned = Encode(header) + "." + Encode(payload);
        var signature = _key.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return unsigned + "." + WebEncoders.Base64UrlEncode(signature);
    }

    private static string Encode(JsonNode node) => WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(node.ToJsonString()));

    private static string Remember(Dictionary<string, Grant> store, string key, Grant grant)
    {
        lock (store) store[key] = grant;
        return key;
    }

    private static Grant? Find(Dictionary<string, Grant> store, string key)
    {
        lock (store) return store.TryGetValue(key, out var grant) && grant.ExpiresAt > DateTimeOffset.UtcNow ? grant : null;
    }

    private static Grant? Take(Dictionary<string, Grant> store, string key)
    {
        lock (store)
        {
            var grant = Find(store, key);
            store.Remove(key);
            return grant;
        }
    }
}
