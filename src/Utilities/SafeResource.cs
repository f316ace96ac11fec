using System.Windows;

namespace DORDEDOR.Utilities;

/// <summary>
/// Scoped resource lookup: TryFindResource from the given element, returned as T,
/// or null when the key is missing or the resource is of another type.
/// </summary>
internal static class SafeResource
{
    /// <summary>
    /// Searches upward from scope. A missing key or a value of another type gives null; nothing
    /// throws on a miss.
    /// </summary>
    public static T? Find<T>(FrameworkElement scope, string key) where T : class
        => scope.TryFindResource(key) as T;
}
