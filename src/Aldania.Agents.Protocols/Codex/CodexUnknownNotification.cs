/*
 * Keeps any notification's method name, passed to the base, with its params as raw JSON.
 */
using System.Text.Json;

namespace Aldania.Agents.Protocols.Codex;

public sealed record CodexUnknownNotification(
    string Method,
    JsonElement Parameters) : CodexNotification(Method);
