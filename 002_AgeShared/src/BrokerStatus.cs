/*
 * Replies of the local VPN service, read by BrokerClient with JsonExtensions.Options (camelCase).
 */
namespace Age.Shared;

/// <summary>
/// Active: the tunnel is up; Busy: a start or stop is running; Installed: the service answered as
/// installed; Message: text for the user; Selection: id of the server the tunnel runs on.
/// </summary>
public record BrokerStatus(bool Active, bool Busy, bool Installed, string Message, string Selection);

public record BrokerReply(bool Ok, BrokerStatus Status, string Error);
