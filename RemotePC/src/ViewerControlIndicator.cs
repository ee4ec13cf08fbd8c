/*
 * Chooses a Romanian status caption from the viewer flags: disconnected or closing wins over
 * paused, which wins over controlling, then pending.
 */
namespace RemotePC;

internal static class ViewerControlIndicator
{
    internal static string Caption(bool connected, bool closing, bool controlling, bool pending, bool paused)
    {
        if (!connected || closing) return "Deconectat";
        if (paused) return "Control suspendat";
        if (controlling) return "Control activ";
        return pending ? "Se solicită controlul…" : "Doar vizualizare";
    }
}
