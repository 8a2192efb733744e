// Stand-in for MoreCompany's cosmetics (MoreCompany.Cosmetics): the cosmetics that it spawned on a
// player, as far as the plug-in reads them.
using System.Collections.Generic;
using UnityEngine;

namespace MoreCompany.Cosmetics
{
    public enum CosmeticType { HAT, WRIST, CHEST, R_LOWER_ARM, HIP, L_SHIN, R_SHIN }

    public class CosmeticApplication : MonoBehaviour
    {
        public List<CosmeticInstance> spawnedCosmetics = new List<CosmeticInstance>();
    }

    public class CosmeticInstance : MonoBehaviour
    {
        public string cosmeticId;
        public CosmeticType cosmeticType;
    }
}
