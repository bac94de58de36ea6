namespace Bridge.Kit.Services;

internal static class AppSearch
{
    /// <summary>The apps whose names hold the query, any case; names that start with it come first, each part in the order given.</summary>
    public static List<(string Id, string Name)> Found(IEnumerable<(string Id, string Name)> apps, string query) =>
        apps.Where(a => a.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ToList();
}
