using System.Collections.Generic;
using System.Collections.ObjectModel;
using Core.Tracing.Enum;
using LogLib;
using Resource.Utilities;
using Service.RG.Config;

namespace Module.Base.Utilities
{
    /// <summary>Display names of the licensed features, from the string resources.</summary>
    public static class FeatureTool
    {
        /// <summary>The part of the resource key "Feature_..." that names the feature.</summary>
        public static string GetFeatureSortNameOfResource(FeatureType featureType)
        {
            return featureType == FeatureType.FullToolKit ? "FullToolKit" : featureType.ToString();
        }

        public static string GetFeatureName(FeatureType featureType)
        {
            return ResourceHelper.GetString("Feature_" + GetFeatureSortNameOfResource(featureType));
        }
    }

    /// <summary>
    /// Records what the user does. There is no tracking server: each event is a log line.
    /// </summary>
    public static class UserTracking
    {
        private static string _lastLabel = "";

        public static void Submit(EventCategory category, EventAction action, string label)
        {
            _lastLabel = label ?? "";
            LogMessager.WriteInfo(string.Format("Tracking {0}/{1}: {2}", category, action, _lastLabel));
        }

        /// <summary>Submits with the label of the last submitted event.</summary>
        public static void SubmitByLastLable(EventCategory category, EventAction action)
        {
            Submit(category, action, _lastLabel);
        }
    }

    public static class CollectionExtensions
    {
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                collection.Add(item);
            }
        }
    }
}
