// Discord join codes for Play together parties. The parties are kept in parties.json:
// { "<room>": { "members": ["demo", ...], "max": 4, "discordCode": "..." } }; a party's join code is made on
// first asking and kept with it, and a code is redeemed for the room of the party that holds it.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace HubServer;

internal sealed partial class Server
{
    [Route("POST", "/api/games/party/{room}/discord-code")]
    private void DiscordCode(Call call)
    {
        if (call.User is not { } user) { call.Status(401, "not signed in"); return; }
        string? code = null;
        var status = 404;
        Update<JsonObject>("parties.json", parties =>
        {
            if (parties[call["room"]] is not JsonObject party) return parties;
            status = 403;
            if (party["members"] is not JsonArray members || !members.Any(m => (string?)m == (string?)user["username"])) return parties;
            status = 200;
            code = (string?)party["discordCode"];
            if (code is null)
            {
                var bytes = new byte[12];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
                party["discordCode"] = code = string.Concat(bytes.Select(b => b.ToString("x2")));
            }
            return parties;
        });
        if (status == 200) call.Send(new JsonObject { ["code"] = code });
        else call.Status(status, status == 404 ? "no such party" : "you aren't in this party");
    }

    [Route("POST", "/api/games/party/join-code")]
    private void DiscordJoin(Call call)
    {
        if (call.User is null) { call.Status(401, "not signed in"); return; }
        var code = (string?)call.Json()?["code"];
        var found = Read<JsonObject>("parties.json").FirstOrDefault(p => code != null && (string?)p.Value?["discordCode"] == code);
        if (found.Value is not JsonObject party) { call.Status(404, "That game has ended."); return; }
        if ((party["members"] as JsonArray)?.Count >= ((int?)party["max"] ?? 4)) { call.Status(409, "That game is full."); return; }
        call.Send(new JsonObject { ["room"] = found.Key });
    }
}
