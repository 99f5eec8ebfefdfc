/*
 * Data shapes for server profiles from the web service and requests to the local VPN service.
 */
using System.Text.Json.Nodes;

namespace Age.Shared;

public record ServerProfile(string Id, string Name, string Protocol, JsonObject? Outbound, JsonObject? Balance, string Reason)
{
    /// <summary>
    /// Deep-cloned because a JsonNode can have only one parent. A missing or non-object value
    /// becomes null, making the profile unavailable or not automatic.
    /// </summary>
    public static ServerProfile From(JsonNode n) => new(n.GetString("id"), n.GetString("name"), n.GetString("protocol"), n["outbound"]?.DeepClone() as JsonObject, n["balance"]?.DeepClone() as JsonObject, n.GetString("reason"));
    public bool Available => Outbound is not null;
    public bool Automatic => Balance is not null;
}

/// <summary>
/// BrokerClient serializes this with camelCase names.
/// </summary>
public record BrokerRequest(string Op, JsonObject? Profile = null, string Routing = "", JsonObject? Apps = null, JsonObject? LocalApps = null, string ControlOrigin = "");
