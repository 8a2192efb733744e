// Stand-in for ModelReplacementAPI (ModelReplacement), which the plug-in builds on: suit
// registration, the body replacement base class and its own MoreCompany cosmetic placement.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using MoreCompany.Cosmetics;
using UnityEngine;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        public static bool moreCompanyPresent;
        public static readonly Dictionary<string, Type> RegisteredSuits = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterSuitModelReplacement(string suitName, Type type) => RegisteredSuits[suitName] = type;

        // The host's call: the player puts on a suit by name and gets the model registered for it.
        public static BodyReplacementBase SetPlayerSuit(PlayerControllerB player, string suitName)
        {
            if (RegisteredSuits.TryGetValue(suitName, out Type type)) return (BodyReplacementBase)player.gameObject.AddComponent(type);
            Console.WriteLine($"No model replacement is registered for the suit \"{suitName}\".");
            return null;
        }
    }

    public class AvatarBodyUpdater
    {
        // Sits on a model bone: whether MoreCompany cosmetics show there, and how they are moved and turned.
        public class RotationOffset : MonoBehaviour
        {
            public bool RenderMCC = true;
            public Vector3 MCCPosition;
            public Quaternion MCCRotation = Quaternion.identity;
            public Quaternion offset = Quaternion.identity;
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        public GameObject replacementModel, replacementModelShadow, replacementDeadBody;
        GameObject prefab;

        protected abstract GameObject LoadAssetsAndReturnModel();

        protected virtual void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            prefab = LoadAssetsAndReturnModel();
            replacementModel = Instantiate(prefab);
            replacementModelShadow = Instantiate(prefab);
        }

        // The model and its shadow stand on the player; once the player is dead a dead body takes over.
        public virtual void LateUpdate()
        {
            Transform player = controller.transform;
            replacementModel.transform.SetPositionAndRotation(player.position, player.rotation);
            replacementModelShadow.transform.SetPositionAndRotation(player.position, player.rotation);
            if (controller.isPlayerDead && replacementDeadBody == null)
            {
                replacementDeadBody = Instantiate(prefab);
                replacementDeadBody.transform.SetPositionAndRotation(player.position, player.rotation);
                replacementModel.SetActive(false);
            }
            if (ModelReplacementAPI.moreCompanyPresent) PlaceCosmetics(replacementDeadBody != null ? replacementDeadBody : replacementModel);
        }

        // Each cosmetic on the humanoid bone for its type, turned by that bone's RotationOffset and
        // shown only where its RenderMCC is true. Wrist cosmetics are never shown.
        void PlaceCosmetics(GameObject model)
        {
            CosmeticApplication cosmetics = controller.GetComponentInChildren<CosmeticApplication>(true);
            Animator animator = model.GetComponentInChildren<Animator>(true);
            if (cosmetics == null || animator == null) return;
            foreach (CosmeticInstance c in cosmetics.spawnedCosmetics)
            {
                Transform bone = c.cosmeticType switch
                {
                    CosmeticType.HAT => animator.GetBoneTransform(HumanBodyBones.Head),
                    CosmeticType.CHEST => animator.GetBoneTransform(HumanBodyBones.UpperChest) ?? animator.GetBoneTransform(HumanBodyBones.Chest),
                    CosmeticType.R_LOWER_ARM => animator.GetBoneTransform(HumanBodyBones.RightLowerArm),
                    CosmeticType.HIP => animator.GetBoneTransform(HumanBodyBones.Hips),
                    CosmeticType.L_SHIN => animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg),
                    CosmeticType.R_SHIN => animator.GetBoneTransform(HumanBodyBones.RightLowerLeg),
                    _ => null,
                };
                AvatarBodyUpdater.RotationOffset offset = bone?.GetComponent<AvatarBodyUpdater.RotationOffset>();
                c.gameObject.SetActive(bone != null && (offset == null || offset.RenderMCC));
                if (bone == null) continue;
                if (offset == null) c.transform.SetPositionAndRotation(bone.position, bone.rotation);
                else c.transform.SetPositionAndRotation(bone.position + bone.rotation * offset.MCCPosition, bone.rotation * offset.offset * offset.MCCRotation);
            }
        }

        protected virtual void OnDestroy()
        {
            Destroy(replacementModel);
            Destroy(replacementModelShadow);
            Destroy(replacementDeadBody);
        }
    }
}
