/*
 * Exposes a Simulate switch that always reads false; assignments to it are discarded.
 */
using UnityEngine;

namespace AssetBundles {

    public class SimulateAssetBundlesChecker 
    {
        const string kSimulateAssetBundles = "SimulateAssetBundles";
        static int _simulate = -1;

        public static bool Simulate {
            get { return false; }set { }
        }
    }

} //namespace
