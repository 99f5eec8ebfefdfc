/*
 * Decides whether the account seen in the browser is the same one the native client holds,
 * including the expected role.
 */
using System.Text.Json.Nodes;

namespace Age.Shared;

public static class CabinetIdentity
{
    public static bool Matches(JsonNode? browser, JsonNode? native, bool admin)
    {
        // The type checks run first, so key lookups happen only on objects. Missing keys read as
        // empty, which means two accounts that both lack the same field still compare equal.
        return browser is JsonObject && native is JsonObject
          && browser.GetString("auth_method").Length > 0
          && (browser.GetString("username").Length > 0 || browser.GetString("browser_login").Length > 0)
          && browser.GetLong("id") == native.GetLong("id")
          && browser.GetString("browser_login") == native.GetString("browser_login")
          && browser.GetString("username") == native.GetString("username")
          && browser.GetString("auth_method") == native.GetString("auth_method")
          && browser.GetString("role") == (admin ? "admin" : "user");
    }
}
