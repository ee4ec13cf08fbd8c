/*
 * A record describing one input action: its kind plus optional position, button, key, text, delta,
 * modifiers and monitor.
 */
namespace RemotePC;

using System.Text.Json;

public sealed record InputCommand(
    string Kind,
    double X = 0, double Y = 0,
    int Button = 0, int Key = 0, string? Text = null, int Delta = 0,
    bool Ctrl = false, bool Alt = false, bool Shift = false,
    string? Monitor = null);
