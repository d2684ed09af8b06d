/*
 * Signs an administrator in through the MSAL device-code flow, then drives a fixed sequence of
 * Microsoft Graph calls with that one access token: find or create the app registration by display
 * name, correct an existing one, find or create its service principal, find Graph's own service
 * principal, assign the group-member role and optionally post a tenant-wide grant. Each step uses ids
 * returned by earlier steps, so the order cannot be rearranged. Every HTTP request goes through
 * Call, which turns any non-success status into an InvalidOperationException. The caller receives
 * a Result with the client id, tenant id and a consent link.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Identity.Client;

namespace JallaLin.Core;

/// <summary>
/// Automatische Einrichtung der App-Registrierung fuer die Intune-Gruppenpruefung: JallaLin meldet sich einmalig
/// mit einem ADMIN-Konto an (Device-Code-Ablauf ueber die Microsoft-Graph-PowerShell-Identitaet) und richtet alles
/// per Graph ein: App-Registrierung „IT SB Cleaner Intune", Redirect-URI http://localhost, Applikationsberechtigung
/// GroupMember.Read.All auf Microsoft Graph und optional die Admin-Zustimmung.
/// </summary>
public static class IntuneSetup
{
    /// <summary>
    /// Client-ID der Microsoft-Graph-PowerShell – wird hier nur benutzt, um die Admin-Anmeldung fuer die
    /// Einrichtung einzuholen.
    /// </summary>
    public const string GraphCliClientId = "14d82eec-204b-4c2f-b7e8-296a70dab67e";
    /// <summary>
    /// Used in three places: as the scope prefix for the admin token, as resourceAppId in
    /// requiredResourceAccess, and in the filter that locates Graph's service principal.
    /// </summary>
    private const string GraphAppId = "00000003-0000-0000-c000-000000000000";   // Microsoft Graph (bekannte App-ID)
    /// <summary>
    /// Call appends request paths to this base without adding a slash, so every path must start
    /// without a leading slash.
    /// </summary>
    private const string Graph = "https://graph.microsoft.com/v1.0/";
    /// <summary>
    /// One HttpClient is shared by all requests. The token is set on each request, not on the
    /// default headers, and the 60-second timeout applies to each request separately.
    /// </summary>
    private static readonly HttpClient _http = new()
        { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Filled once at the end of RunAsync. ConsentUrl is always set, even when Consented is true.
    /// </summary>
    public sealed class Result
    {
        public bool Created;                // neue App-Registrierung angelegt (false: bestehende weiterverwendet)
        public bool Consented;              // Admin-Zustimmung ist (jetzt) erteilt
        public string ClientId = "";        // Application (client) ID der fertigen App-Registrierung
        public string TenantId = "";        // Directory (tenant) ID
        public string Account = "";         // Das Admin-Konto, mit dem die Einrichtung ausgefuehrt wurde
        public string AppName = "";
        public string ConsentUrl = "";      // Zum manuellen Nachholen verlinkt, falls die direkte Zustimmung nicht klappte
    }

    /// <summary>
    /// Richtet die App ein: Admin-Anmeldung (Device-Code-Ablauf), App anlegen/finden, Berechtigung setzen und
    /// ggf. Zustimmung erteilen. Wirft bei einem fehlschlagenden Schritt eine aussagekraeftige Exception.
    /// </summary>
    public static async Task<Result> RunAsync(bool grantConsent, IProgress<string> progress, Action<string, string> showDeviceCode = null, CancellationToken ct = default)
    {
        // Each status line goes to the optional progress sink and is always written to the log
        // with a fixed prefix.
        void Say(string t) { progress?.Report(t); Log.Write("Intune-Einrichtung: " + t); }

        Say(Lang.T("Warte auf Anmeldung an Microsoft 365 – bitte im Browser mit einem ADMIN-Konto bestätigen …"));
        // The common authority lets an account from any tenant sign in. The tenant actually used
        // is read from the token afterwards.
        var pca = PublicClientApplicationBuilder.Create(GraphCliClientId)
            .WithAuthority("https://login.microsoftonline.com/common")   // mehrere Konten / fremder Mandant moeglich
            .WithRedirectUri("http://localhost")
            .Build();
        AuthenticationResult auth;
        try
        {
            // The callback runs as soon as the code is issued, before sign-in completes. Returning
            // a completed task lets MSAL keep polling until the admin finishes or ct cancels.
            auth = await pca.AcquireTokenWithDeviceCode(
                new[] { $"{GraphAppId}/Application.ReadWrite.All", $"{GraphAppId}/AppRoleAssignment.ReadWrite.All" },
                dc =>
                {
                    showDeviceCode?.Invoke(dc.UserCode, dc.VerificationUrl);   // Code sichtbar im Fenster
                    Say(Lang.F("Auf {0} den Code {1} eingeben und mit dem Admin-Konto anmelden …", dc.VerificationUrl, dc.UserCode));
                    return Task.CompletedTask;
                }).ExecuteAsync(ct);
        }
        catch (MsalServiceException ex) when (ex.ErrorCode == "invalid_grant" || ex.Message.Contains("AADSTS"))
        {
            // Only service errors with invalid_grant, or with AADSTS in the message, are rewrapped
            // with the original text appended. Cancellation and other exceptions propagate
            // unchanged.
            throw new InvalidOperationException(Lang.T("Bei Anmeldung oder Zustimmung abgebrochen. Foederierte Gast-Benutzer (externe Mandanten) koennen nicht zustimmen – das Administratorkonto muss ein Konto des eigenen Mandanten sein.") + "\n\n" + ex.Message);
        }
        // Shows the username, falls back to the home account identifier, and shows an empty name
        // if both are missing.
        Say(Lang.F("Angemeldet als {0}.", auth.Account?.Username ?? auth.Account?.HomeAccountId?.Identifier ?? ""));

        // Prefers the token's tenant and falls back to the home account's tenant. It is an empty
        // string if neither is known.
        var tenantId = auth.TenantId ?? auth.Account?.HomeAccountId?.TenantId ?? "";
        var account = auth.Account?.Username ?? "";

        // App-Registrierung anlegen oder – falls diese App schon einmal angelegt wurde – weiterverwenden.
        const string appName = "IT SB Cleaner Intune";
        Say(Lang.F("App-Registrierung „{0}“ prüfen …", appName));
        // The filter matches the exact display name. Only the first of up to five results is used,
        // so with several same-named apps, whichever Graph lists first is reused.
        var list = await Call(auth.AccessToken, HttpMethod.Get, $"applications?$filter=displayName eq '{appName}'&$top=5", null, ct);
        // A missing or empty "value" array yields null, which leads to the creation branch.
        var existing = (list?["value"] as JsonArray)?.OfType<JsonNode>().FirstOrDefault();
        JsonNode app;
        bool created;
        if (existing != null)
        {
            app = existing; created = false;
            Say(Lang.T("Vorhandene App-Registrierung weiterverwendet."));
        }
        else
        {
            Say(Lang.T("Lege App-Registrierung an …"));
            // Single-tenant, public-client app with a localhost redirect. The permission entry has
            // type "Role", so it is an application permission rather than a delegated one.
            var body = new JsonObject
            {
                ["displayName"] = appName,
                ["signInAudience"] = "AzureADMyOrg",                                // nur dieser Mandant
                ["publicClient"] = new JsonObject { ["redirectUris"] = new JsonArray("http://localhost") },
                ["requiredResourceAccess"] = new JsonArray(new JsonObject
                {
                    ["resourceAppId"] = GraphAppId,
                    ["resourceAccess"] = new JsonArray(new JsonObject
                    {
                        ["id"] = "98830695-27a2-44f7-8c18-0c3ebc9698f6",            // GroupMember.Read.All – Applikationsberechtigung
                        ["type"] = "Role"
                    })
                })
            };
            // Call returns null for an empty success body. Here that case is turned into an
            // exception because the new app's ids are required.
            app = await Call(auth.AccessToken, HttpMethod.Post, "applications", body, ct) ?? throw new InvalidOperationException("Graph antwortete ohne App-Registrierung.");
            created = true;
        }
        // "id" is the object id, used in the applications/{id} path. "appId" is the client id,
        // used for the service principal, the consent link and the Result.
        var appObjectId = app["id"]?.GetValue<string>();
        var clientId = app["appId"]?.GetValue<string>();

        if (existing != null)
        {
            // Sicherstellen, dass Redirect-URI + Berechtigung stimmen (falls die bestehende App alt o. unvollstaendig ist)
            Say(Lang.T("Stelle Berechtigungen sicher …"));
            // Sends the same redirect URI and permission entry as a new app gets. The arrays sent
            // become the app's complete lists for these two properties.
            await Call(auth.AccessToken, HttpMethod.Patch, $"applications/{appObjectId}", new JsonObject
            {
                ["publicClient"] = new JsonObject { ["redirectUris"] = new JsonArray("http://localhost") },
                ["requiredResourceAccess"] = new JsonArray(new JsonObject
                {
                    ["resourceAppId"] = GraphAppId,
                    ["resourceAccess"] = new JsonArray(new JsonObject
                    {
                        ["id"] = "98830695-27a2-44f7-8c18-0c3ebc9698f6",
                        ["type"] = "Role"
                    })
                })
            }, ct);
        }

        // Service-Principal der App sicherstellen, Graph-Service-Principal holen
        Say(Lang.T("Richte Service-Principal ein …"));
        // A reused app keeps its existing service principal; only when none is found is one created.
        // A failing POST throws inside Call and ends the run. A null body is treated as failure too.
        var appSp = (existing != null ? ((await Call(auth.AccessToken, HttpMethod.Get, $"servicePrincipals?$filter=appId eq '{clientId}'", null, ct))?["value"] as JsonArray)?.OfType<JsonNode>().FirstOrDefault() : null)
                    ?? await Call(auth.AccessToken, HttpMethod.Post, "servicePrincipals", new JsonObject { ["appId"] = clientId }, ct)
                    ?? throw new InvalidOperationException("Service-Principal konnte nicht angelegt werden.");
        // Selects appRoles because the role id is looked up from them. If no service principal
        // matches, the run stops.
        var graphSp = ((await Call(auth.AccessToken, HttpMethod.Get, $"servicePrincipals?$filter=appId eq '{GraphAppId}'&$select=id,appRoles,oauth2PermissionGrants", null, ct))?["value"] as JsonArray)?.OfType<JsonNode>().FirstOrDefault()
                      ?? throw new InvalidOperationException("Microsoft-Graph-Service-Principal nicht gefunden.");
        var graphSpId = graphSp["id"]?.GetValue<string>();

        // Applikationsberechtigung GroupMember.Read.All dem Service-Principal der App zuweisen
        var name = "GroupMember.Read.All";
        // The role is found by its "value" text, so its id comes from the tenant's Graph service
        // principal rather than from a constant.
        var role = graphSp["appRoles"]?.AsArray()
            .OfType<JsonNode>().FirstOrDefault(p => J.S(p, "value") == name);
        // If either lookup came back empty, the assignment is skipped without any message.
        if (graphSpId != null && role != null)
        {
            // Reads the principal through the appId key syntax rather than taking the id from
            // appSp.
            var principalSp = await Call(auth.AccessToken, HttpMethod.Get, $"servicePrincipals(appId='{clientId}')?$select=id", null, ct);
            var principalId = principalSp?["id"]?.GetValue<string>();
            if (principalId != null)
            {
                var roleId = role["id"]?.GetValue<string>();
                // An assignment left by an earlier run is kept; otherwise a failing POST throws inside
                // Call and ends the run.
                var assigned = (await Call(auth.AccessToken, HttpMethod.Get, $"servicePrincipals/{principalId}/appRoleAssignments", null, ct))?["value"]?.AsArray()
                    .OfType<JsonNode>().Any(a => J.S(a, "appRoleId") == roleId && J.S(a, "resourceId") == graphSpId) == true;
                if (!assigned)
                    await Call(auth.AccessToken, HttpMethod.Post, $"servicePrincipals/{principalId}/appRoleAssignments",
                        new JsonObject { ["principalId"] = principalId, ["resourceId"] = graphSpId, ["appRoleId"] = roleId }, ct);
            }
        }

        // Combines the tenant id and client id into the admin-consent address with the localhost
        // redirect. A null client id leaves that parameter empty.
        var consentUrl = "https://login.microsoftonline.com/" + tenantId + "/adminconsent?client_id=" + clientId + "&redirect_uri=http://localhost";
        var granted = false;
        // Runs only when the caller asked for consent and Graph's service principal id is known.
        // Otherwise granted stays false.
        if (grantConsent && graphSpId != null)
        {
            Say(Lang.T("Prüfe Administrator-Zustimmung …"));
            // Grants are filtered by the service principal's object id, not by the client id. The
            // JSON node is inserted into the filter text as it is.
            var grants = (await Call(auth.AccessToken, HttpMethod.Get, $"oauth2PermissionGrants?$filter=clientId eq '{appSp?["id"]}'", null, ct))?["value"]?.AsArray();
            // Counts as already granted only for an AllPrincipals grant to the Graph resource, so
            // per-user grants do not count. The comparison with true turns a missing list into
            // false.
            var already = grants?.OfType<JsonNode>().Any(g => J.S(g, "resourceId") == J.S(graphSp, "id") && J.S(g, "consentType") == "AllPrincipals") == true;
            if (already)
                granted = true;
            else
            {
                Say(Lang.T("Erteile Administrator-Zustimmung …"));
                // Tenant-wide delegated grant. The scope is a space-separated list.
                var body = new JsonObject
                {
                    ["clientId"] = appSp?["id"]?.GetValue<string>(),
                    ["consentType"] = "AllPrincipals",
                    ["resourceId"] = graphSpId,
                    ["scope"] = "offline_access GroupMember.Read.All"
                };
                // A failure is reported but not rethrown, so the run still returns, with Consented
                // false and ConsentUrl as the way to finish consent.
                try
                {
                    await Call(auth.AccessToken, HttpMethod.Post, "oauth2PermissionGrants", body, ct);
                    granted = true;
                }
                catch (Exception ex)
                {
                    // Fallback: der IT-Admin nimmt den Consent-Link im Browser selbst ab
                    Say(Lang.F("Direktes Erteilen klappte nicht: {0}", ex.Message));
                }
            }
        }

        Log.Write($"Intune-Einrichtung fertig: ClientId={clientId}, Tenant={tenantId}, Zustimmung={granted}");
        return new Result
        {
            Created = created, Consented = granted,
            ClientId = clientId ?? "", TenantId = tenantId, Account = account, AppName = appName,
            ConsentUrl = consentUrl
        };
    }

    /// <summary>
    /// Sends one authorized Graph request. It returns the parsed JSON, returns null for an empty
    /// success body such as one from PATCH, and throws on any error status.
    /// </summary>
    private static async Task<JsonNode> Call(string token, HttpMethod method, string path, JsonNode body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, Graph + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null)
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req, ct);
        // The body is read before the status check so that the error text is available for the
        // message.
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (resp.IsSuccessStatusCode)
            return text.Length > 0 ? JsonNode.Parse(text) : null;
        var msg = "";
        // If the error body is not JSON, the parse throws and msg stays empty.
        try { msg = J.S(JsonNode.Parse(text)?["error"], "message"); } catch { }
        // A hint is added only for 403. Paths starting with oauth2PermissionGrants get the
        // consent-role hint, and all others get the app-creation hint.
        var hint = resp.StatusCode == HttpStatusCode.Forbidden
            ? Lang.T(path.StartsWith("oauth2PermissionGrants")
                ? " – die Zustimmung für alle Benutzer darf nur ein Globaler Administrator (bzw. Administrator für privilegierte Rollen) erteilen."
                : " – das Konto darf keine App-Registrierungen anlegen (Rolle Anwendungsadministrator oder Globaler Administrator nötig).")
            : "";
        // The query is cut from the reported path: a GET of applications with a filter is reported
        // as "GET applications" with its numeric status, such as 403.
        throw new InvalidOperationException(Lang.F("Microsoft Graph: HTTP {0} bei {1}", (int)resp.StatusCode, method + " " + path.Split('?')[0]) + (msg.Length > 0 ? " – " + msg : "") + hint);
    }

    /// <summary>
    /// Builds a fixed UTF-8 HTML page with a localized heading and message that names the program.
    /// </summary>
    private static string Done() => "<html><head><meta charset=\"utf-8\"><title>IT SB Cleaner</title></head><body style=\"font-family:Segoe UI,sans-serif;margin:3em\"><h2>" + Lang.T("Anmeldung erfolgreich") + "</h2><p>" + Lang.F("Die Einrichtung läuft weiter in {0} – dieses Fenster kann geschlossen werden.", "IT SB Cleaner") + "</p></body></html>";
}
