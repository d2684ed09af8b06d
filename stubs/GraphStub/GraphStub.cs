/*
 * A stand-in for Microsoft Graph for the tests – not Graph itself, and devices never run anything
 * here. An HttpListener on 127.0.0.1 (free port) serves, from memory, exactly the calls that
 * IntuneClient makes: the managed devices (paged through @odata.nextLink), the remediation
 * (deviceHealthScripts list/create/update, on-demand start), groups and their members, Entra devices
 * by deviceId, platform scripts with their assignment, device syncs and the device run states of a
 * script. It keeps what it receives so the tests can read it back. RemediationsEnabled = false makes
 * the remediation calls answer 403 with a licensing message, as Graph does in such a tenant.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace JallaLin.Stubs;

public sealed class GraphStub : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Basisadresse wie https://graph.microsoft.com/beta/.</summary>
    public string Base { get; }
    public bool RemediationsEnabled { get; set; } = true;
    public int PageSize { get; set; } = 2;

    /// <summary>Intune-Geräte (id, deviceName, operatingSystem, azureADDeviceId, …).</summary>
    public List<JsonObject> ManagedDevices { get; } = [];
    /// <summary>Entra-Geräte: deviceId → Objekt-ID.</summary>
    public Dictionary<string, string> EntraDevices { get; } = [];
    public List<JsonObject> HealthScripts { get; } = [];
    public List<JsonObject> Scripts { get; } = [];
    public List<JsonObject> Groups { get; } = [];
    /// <summary>Gruppen-ID → Objekt-IDs der Mitglieder.</summary>
    public Dictionary<string, List<string>> Members { get; } = [];
    /// <summary>Remediation auf Abruf: (Intune-Geräte-ID, scriptPolicyId).</summary>
    public List<(string Device, string Script)> Remediations { get; } = [];
    public List<string> Syncs { get; } = [];
    /// <summary>Skript-ID → Gerätestatus, wie deviceRunStates sie liefert (von den Tests gesetzt).</summary>
    public Dictionary<string, List<JsonObject>> RunStates { get; } = [];

    public GraphStub()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Base = $"http://127.0.0.1:{port}/beta/";
        _ = Task.Run(Loop);
    }

    public void Dispose() { try { _listener.Close(); } catch { } }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            int status; JsonNode? answer;
            try { lock (this) (status, answer) = Handle(ctx.Request); }
            catch (Exception ex) { (status, answer) = Error(500, ex.Message); }
            ctx.Response.StatusCode = status;
            if (answer != null)
            {
                var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
            }
            ctx.Response.Close();
        }
    }

    private static (int, JsonNode?) Error(int status, string message) =>
        (status, new JsonObject { ["error"] = new JsonObject { ["code"] = status == 403 ? "Forbidden" : "Error", ["message"] = message } });

    private static JsonObject List(IEnumerable<JsonNode> items, string? next = null)
    {
        var o = new JsonObject { ["value"] = new JsonArray(items.Select(i => i.DeepClone()).ToArray()) };
        if (next != null) o["@odata.nextLink"] = next;
        return o;
    }

    private static JsonObject New(JsonNode? body)
    {
        var o = body?.DeepClone() as JsonObject ?? [];
        o["id"] = Guid.NewGuid().ToString();
        o["createdDateTime"] = DateTime.UtcNow.ToString("o");
        return o;
    }

    private (int, JsonNode?) Handle(HttpListenerRequest req)
    {
        // Any token that starts with "Bearer " is accepted here, whereas Graph also validates the
        // token itself and answers 401 when it is invalid or expired.
        if (req.Headers["Authorization"]?.StartsWith("Bearer ") != true) return Error(401, "No token.");
        string path = req.Url!.AbsolutePath;
        if (!path.StartsWith("/beta/")) return Error(404, "Unknown version.");
        string[] p = path["/beta/".Length..].TrimEnd('/').Split('/');
        string m = req.HttpMethod, filter = req.QueryString["$filter"] ?? "";
        JsonNode? body = null;
        if (req.HasEntityBody) { using var r = new StreamReader(req.InputStream); var t = r.ReadToEnd(); body = t.Length > 0 ? JsonNode.Parse(t) : null; }
        // Only the text between the first and last single quote of $filter is used, whatever
        // property or operator the filter names, whereas Graph parses the whole OData expression.
        string Quoted() { int a = filter.IndexOf('\''), b = filter.LastIndexOf('\''); return a >= 0 && b > a ? filter[(a + 1)..b] : ""; }

        switch (p)
        {
            case ["deviceManagement", "managedDevices"] when m == "GET":
            {
                var all = ManagedDevices.Where(d => filter.Length == 0 || string.Equals((string?)d["operatingSystem"], Quoted(), StringComparison.OrdinalIgnoreCase)).ToList();
                // $skiptoken is a plain item offset here, so with PageSize 2 the first next link
                // carries 2 and the second carries 4; in Graph it is an opaque value that clients
                // only pass back through @odata.nextLink.
                int skip = int.TryParse(req.QueryString["$skiptoken"], out var s) ? s : 0;
                string? next = skip + PageSize < all.Count
                    ? $"{Base}deviceManagement/managedDevices?$filter={Uri.EscapeDataString(filter)}&$skiptoken={skip + PageSize}" : null;
                return (200, List(all.Skip(skip).Take(PageSize), next));
            }
            case ["deviceManagement", "managedDevices", var id] when m == "GET":
                return ManagedDevices.FirstOrDefault(d => (string?)d["id"] == id) is { } dev ? (200, dev.DeepClone()) : Error(404, "Device not found.");
            case ["deviceManagement", "managedDevices", var id, var action] when m == "POST":
                if (ManagedDevices.All(d => (string?)d["id"] != id)) return Error(404, "Device not found.");
                if (action == "syncDevice") { Syncs.Add(id); return (204, null); }
                if (action != "initiateOnDemandProactiveRemediation") break;
                if (!RemediationsEnabled) return Error(403, "The tenant is not licensed for Remediations (Windows Enterprise E3/E5 required).");
                Remediations.Add((id, (string?)body?["scriptPolicyId"] ?? ""));
                return (204, null);
            case ["deviceManagement", "deviceHealthScripts", ..] when !RemediationsEnabled:
                return Error(403, "The tenant is not licensed for Remediations (Windows Enterprise E3/E5 required).");
            case ["deviceManagement", "deviceHealthScripts"] when m == "GET":
                return (200, List(HealthScripts.Where(h => filter.Length == 0 || (string?)h["displayName"] == Quoted())));
            case ["deviceManagement", "deviceHealthScripts" or "deviceManagementScripts"] when m == "POST":
            {
                var o = New(body);
                (p[1] == "deviceHealthScripts" ? HealthScripts : Scripts).Add(o);
                return (201, o.DeepClone());
            }
            case ["deviceManagement", "deviceHealthScripts", var id] when m == "PATCH":
            {
                if (HealthScripts.FirstOrDefault(h => (string?)h["id"] == id) is not { } h) return Error(404, "Script not found.");
                foreach (var (k, v) in (body as JsonObject ?? [])) h[k] = v?.DeepClone();
                return (204, null);
            }
            case ["deviceManagement", "deviceHealthScripts" or "deviceManagementScripts", var id, "deviceRunStates"] when m == "GET":
                return (200, List(RunStates.TryGetValue(id, out var st) ? st : []));
            case ["deviceManagement", "deviceManagementScripts", var id, "assign"] when m == "POST":
            {
                if (Scripts.FirstOrDefault(x => (string?)x["id"] == id) is not { } sc) return Error(404, "Script not found.");
                sc["assignments"] = body?["deviceManagementScriptAssignments"]?.DeepClone();
                return (204, null);
            }
            case ["groups"] when m == "POST":
            {
                var g = New(body);
                Groups.Add(g);
                Members[(string)g["id"]!] = [];
                return (201, g.DeepClone());
            }
            case ["groups", var gid, "members", "$ref"] when m == "POST":
            {
                if (!Members.TryGetValue(gid, out var list)) return Error(404, "Group not found.");
                string oid = ((string?)body?["@odata.id"] ?? "").Split('/')[^1];
                if (!EntraDevices.ContainsValue(oid)) return Error(404, "Object not found.");
                if (list.Contains(oid)) return Error(400, "One or more added object references already exist.");
                list.Add(oid);
                return (204, null);
            }
            case ["devices"] when m == "GET":
                return (200, List(EntraDevices.TryGetValue(Quoted(), out var oid2) ? [new JsonObject { ["id"] = oid2 }] : []));
        }
        return Error(404, $"No stand-in for {m} {path}.");
    }
}
