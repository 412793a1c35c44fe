using System;
using BepInEx.Logging;
using UnityEngine;

namespace Dismemberment
{
    internal static partial class BloodFxBundle
    {
        // The asset of that name and type from the loaded bundle, kept in Cache; null when
        // there is no bundle or no such asset.
        internal static T Load<T>(string name, ManualLogSource log) where T : UnityEngine.Object
        {
            if (bundle == null || string.IsNullOrEmpty(name)) { return null; }

            UnityEngine.Object cached;
            if (Cache.TryGetValue(name, out cached) && cached is T && cached != null)
            {
                return (T)cached;
            }

            T asset = null;
            try
            {
                asset = bundle.LoadAsset<T>(name);
            }
            catch (Exception ex)
            {
                log.LogWarning("Blood FX: loading '" + name + "' from " + BundleName + " threw: " + ex.Message);
            }

            if (asset != null)
            {
                Cache[name] = asset;
            }
            return asset;
        }
    }
}
