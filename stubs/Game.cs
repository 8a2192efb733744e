// Stand-in for the game's own classes: the player, the network manager and the items, with the
// fields that the plug-in reads, the player's per-frame update and death, and items that follow
// their parent object.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public string playerUsername = "Player";
        public bool isPlayerDead, isCrouching, isFallingFromJump, isFallingNoJump, isClimbingLadder, inSpecialInteractAnimation, performingEmote;
        public Transform cameraContainerTransform, localVisor, lowerTorsoCostumeContainerBeltBagOffset;
        public SkinnedMeshRenderer thisPlayerModel;
        public GrabbableObject currentlyHeldObjectServer, ItemOnlySlot;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];

        // The game's per-frame update. Patched methods are never inlined.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity) { isPlayerDead = true; }
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
}

public class Item : ScriptableObject
{
    public Vector3 positionOffset, rotationOffset;
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public Transform parentObject;
    public PlayerControllerB playerHeldBy;
    public bool isHeld, isPocketed;

    // A held or worn item follows its parent object with its item's offsets.
    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }
}

public class BeltBagItem : GrabbableObject { }

public class JetpackItem : GrabbableObject
{
    public Transform backPart;
    public Vector3 backPartRotationOffset, backPartPositionOffset;
}
