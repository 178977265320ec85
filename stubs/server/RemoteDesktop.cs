// The hub server stand-in's Remote Desktop, for admins: the connection the app dials, from remote-desktop.json -
// "server" (AC-Server's own desktop), "pcs" (by the id of a PC or of an entry of remote-desktop-targets.json) and
// "away" (whether the Hub sees the app as away from home). Each desktop is {host, port, username, domain, password,
// certSha256} and, for a PC reachable from away, "relayPort": the port AC-Server forwards to it once knocked.
// The knock links handed out are kept in remote-desktop-knocks.json.
using System.Text.Json.Nodes;

namespace HubServer;

internal sealed partial class Server
{
    private static readonly string[] DesktopFields = ["host", "port", "username", "domain", "password", "certSha256"];

    /// <summary>AC-Server's desktop, or with ?target= a PC's. Away, AC-Server's is refused with "away", and a PC's
    /// goes through AC-Server with a knock link, if it has a relay port.</summary>
    [Route("POST", "/api/remote-desktop/direct")]
    private void RemoteDesktopDirect(Call call)
    {
        if (RemoteAdmin(call) is null) return;
        var data = Read<JsonObject>("remote-desktop.json");
        var away = (bool?)data["away"] == true;
        var target = call.Context.Request.QueryString["target"];
        var desktop = target is null ? data["server"] as JsonObject : data["pcs"]?[target] as JsonObject;
        if (target is null && away) { call.Send(new JsonObject { ["error"] = "AC-Server's desktop is for home.", ["away"] = true }, 403); return; }
        // A bare 404: the app says in its own words that there is no desktop to offer.
        if (desktop is null) { call.Bytes([], "application/json", 404); return; }
        var answer = new JsonObject();
        foreach (var field in DesktopFields)
            if (desktop[field] is { } value) answer[field] = value.DeepClone();
        if (away)
        {
            if (desktop["relayPort"] is not { } relayPort) { call.Send(new JsonObject { ["away"] = true }, 403); return; }
            var token = Guid.NewGuid().ToString("N");
            Update<JsonObject>("remote-desktop-knocks.json", knocks =>
            {
                knocks[token] = new JsonObject { ["target"] = target, ["issued"] = DateTime.UtcNow.ToString("o") };
                return knocks;
            });
            answer["host"] = Origin.Host;
            answer["port"] = relayPort.DeepClone();
            answer["relay"] = true;
            answer["knock"] = new Uri(Origin, "api/remote-desktop/knock/" + token).ToString();
        }
        call.Send(answer);
    }

    /// <summary>Opens the way in for the PC a knock link was handed out for: asked without sign-in, once.</summary>
    [Route("GET", "/api/remote-desktop/knock/{token}")]
    private void RemoteDesktopKnock(Call call)
    {
        var opened = false;
        Update<JsonObject>("remote-desktop-knocks.json", knocks =>
        {
            if (knocks[call["token"]] is JsonObject knock && knock["opened"] is null)
            {
                knock["opened"] = DateTime.UtcNow.ToString("o");
                opened = true;
            }
            return knocks;
        });
        if (opened) call.Send(new JsonObject { ["ok"] = true });
        else call.Status(404, "no such knock");
    }
}
