using System;
using System.Collections.Generic;

namespace Torritix.Obviria.Update.Plugin
{
    public enum CacheCatalogType
    {
        Pdk
    }

    /// <summary>
    /// What the last scan found, kept for download and apply.
    /// </summary>
    public class ApplicabilityCacheData
    {
        public ApplicabilityCacheData(PluginManager localPluginManager, Dictionary<Guid, ComponentRequestInfo> componentRequestInfoDictionary)
        {
            LocalPluginManager = localPluginManager;
            ComponentRequestInfoDictionary = componentRequestInfoDictionary;
        }

        /// <summary>
        /// The plug-ins of the scan's catalog folder, or null.
        /// </summary>
        public PluginManager LocalPluginManager { get; }

        /// <summary>
        /// Each plug-in's requests, by the plug-in's UniqueID.
        /// </summary>
        public Dictionary<Guid, ComponentRequestInfo> ComponentRequestInfoDictionary { get; }
    }

    public class ApplicabilityCache
    {
        private ApplicabilityCacheData _Data;

        public ApplicabilityCacheData GetData()
        {
            return _Data;
        }

        public void SetData(ApplicabilityCacheData data)
        {
            _Data = data;
        }
    }

    /// <summary>
    /// Holds the in-memory applicability caches, one a catalog type.
    /// </summary>
    public static class ApplicabilityCachesManager
    {
        private static readonly Dictionary<CacheCatalogType, ApplicabilityCache> _Caches = new Dictionary<CacheCatalogType, ApplicabilityCache>();

        public static ApplicabilityCache GetCacheInstance(CacheCatalogType cacheCatalogType)
        {
            lock (_Caches)
            {
                if (!_Caches.TryGetValue(cacheCatalogType, out ApplicabilityCache cache))
                {
                    _Caches[cacheCatalogType] = cache = new ApplicabilityCache();
                }
                return cache;
            }
        }
    }
}
