/*
 * Loads the embedded icon resource once, on first use, and shares that instance; a missing
 * resource raises InvalidOperationException.
 */
using System;
using System.Drawing;
using System.Reflection;

namespace RemotePC;

static class AppBranding
{
    static readonly Lazy<Icon> appIcon = new(() =>
    {
        using var stream = typeof(AppBranding).Assembly.GetManifestResourceStream("RemotePC.AppIcon")
            ?? throw new InvalidOperationException("ValnoZa icon resource is missing.");
        using var icon = new Icon(stream);
        // The clone is returned because the loaded icon is disposed when this block ends.
        return (Icon)icon.Clone();
    });

    internal static Icon Icon => appIcon.Value;
}
