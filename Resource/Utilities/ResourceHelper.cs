using System.Windows;
using System.Windows.Media;

namespace Resource.Utilities
{
    /// <summary>Looks up the application's string and brush resources by key.</summary>
    public static class ResourceHelper
    {
        /// <summary>The string under key; the key itself when there is none.</summary>
        public static string GetString(string key)
        {
            return Application.Current?.TryFindResource(key) as string ?? key;
        }

        /// <summary>The brush under key; black when there is none.</summary>
        public static Brush GetBrush(string key)
        {
            return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Black;
        }
    }
}
