namespace SolraZo.Revit;

/// <summary>
/// Which source an element comes from: its document's title, the path of link instances that leads to
/// it (empty in the host model) and its id. ToString is the key that scope decisions and the resolved
/// sources share, so the same id in two linked models gives two keys.
/// </summary>
internal sealed record SourceIdentity(string DocumentTitle, string LinkPath, long ElementId)
{
    public static SourceIdentity Host(long id, string title) => new(title, "", id);
    public static SourceIdentity Linked(string title, string path, long id) => new(title, path, id);

    public override string ToString() =>
        string.IsNullOrEmpty(LinkPath) ? $"{DocumentTitle}:{ElementId}" : $"{DocumentTitle}@{LinkPath}:{ElementId}";
}
