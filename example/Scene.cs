// The host's part of a scene, which BepInEx, the game and the engine would do around the plug-in:
// load it, spawn the local player with a vanilla rig, items and cosmetics, put a suit on, run frames.
using System.Collections.Generic;
using GameNetcodeStuff;
using ModelReplacement;
using MoreCompany.Cosmetics;
using PelroMex;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class Scene
{
    public readonly PlayerControllerB Player;
    public BodyReplacementBase Suit;
    public readonly List<GrabbableObject> Items = new List<GrabbableObject>();
    public bool Crouch, Walk;
    readonly Transform hand;

    // BepInEx's part: a GameObject with the plug-in added, so its Awake runs.
    public static Plugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    // The game's part: a player with a vanilla rig, a camera container with the visor, a belt bag
    // offset and a hand; the local one unless said otherwise.
    public Scene(bool local = true)
    {
        var go = new GameObject("Player");
        go.transform.SetPositionAndRotation(new Vector3(3f, 0.5f, -2f), Quaternion.Euler(0f, 30f, 0f));
        Player = go.AddComponent<PlayerControllerB>();
        Transform spine = Child(go.transform, "spine", new Vector3(0f, 1f, 0f));
        Player.thisPlayerModel = Child(go.transform, "ScavengerModel", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        Player.thisPlayerModel.bones = new[] { spine };
        Player.cameraContainerTransform = Child(go.transform, "CameraContainer", new Vector3(0f, 2.2f, 0f));
        Player.localVisor = Child(Player.cameraContainerTransform, "PlayerVisor", new Vector3(0f, 0f, 0.1f));
        Player.localVisor.gameObject.AddComponent<Renderer>();
        Child(Player.localVisor, "VisorRim", Vector3.zero).gameObject.AddComponent<Renderer>();
        Player.lowerTorsoCostumeContainerBeltBagOffset = Child(spine, "BeltBagOffset", new Vector3(0.25f, -0.1f, 0.05f));
        hand = Child(go.transform, "ItemHolder", new Vector3(0.3f, 1.2f, 0.4f));
        GameNetworkManager.Instance = new GameObject("NetworkManager").AddComponent<GameNetworkManager>();
        if (local) GameNetworkManager.Instance.localPlayerController = Player;
    }

    static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }

    T Item<T>(string name, Transform parent, Vector3 positionOffset, Vector3 rotationOffset) where T : GrabbableObject
    {
        T item = new GameObject(name).AddComponent<T>();
        item.itemProperties = new Item { name = name, positionOffset = positionOffset, rotationOffset = rotationOffset };
        item.parentObject = parent;
        item.playerHeldBy = Player;
        Items.Add(item);
        return item;
    }

    public GrabbableObject Hold() =>
        Player.currentlyHeldObjectServer = Item<GrabbableObject>("Flashlight", hand, new Vector3(0f, 0.05f, 0f), new Vector3(0f, 90f, 0f));

    // A held jetpack whose back part the game put on the vanilla back.
    public JetpackItem HoldJetpack()
    {
        JetpackItem jetpack = Item<JetpackItem>("Jetpack", hand, Vector3.zero, Vector3.zero);
        jetpack.backPart = Child(Player.thisPlayerModel.bones[0], "JetpackBackPart", new Vector3(0f, 0.2f, -0.3f));
        jetpack.backPartRotationOffset = new Vector3(0f, 180f, 0f);
        jetpack.backPartPositionOffset = new Vector3(0f, 0f, -0.1f);
        Player.currentlyHeldObjectServer = jetpack;
        return jetpack;
    }

    // A belt bag worn in the utility slot, on the belt bag offset.
    public BeltBagItem WearBeltBag()
    {
        BeltBagItem bag = Item<BeltBagItem>("BeltBag", Player.lowerTorsoCostumeContainerBeltBagOffset, new Vector3(0f, 0f, 0.05f), new Vector3(0f, 0f, 90f));
        bag.isPocketed = true;
        Player.ItemOnlySlot = bag;
        return bag;
    }

    // MoreCompany counts as present once a cosmetic is spawned.
    public CosmeticInstance Cosmetic(string id, CosmeticType type)
    {
        ModelReplacementAPI.moreCompanyPresent = true;
        CosmeticApplication spawner = Player.GetComponent<CosmeticApplication>() ?? Player.gameObject.AddComponent<CosmeticApplication>();
        CosmeticInstance c = Child(Player.transform, id, Vector3.zero).gameObject.AddComponent<CosmeticInstance>();
        c.cosmeticId = id;
        c.cosmeticType = type;
        spawner.spawnedCosmetics.Add(c);
        return c;
    }

    public bool Wear(string suit) => (Suit = ModelReplacementAPI.SetPlayerSuit(Player, suit)) != null;

    public void TakeOff() => Object.Destroy(Suit);

    // One frame at 1/60 s: the animator's step, the suit's LateUpdate, the player's and the items'
    // LateUpdate, then the render.
    public void Frame()
    {
        Time.deltaTime = 1f / 60f;
        Time.time += Time.deltaTime;
        Player.isCrouching = Crouch;
        if (Suit != null)
        {
            Animate(Suit.replacementModel);
            Animate(Suit.replacementModelShadow);
            Suit.LateUpdate();
        }
        Player.LateUpdate();
        foreach (GrabbableObject item in Items) item.LateUpdate();
        RenderPipelineManager.Render(new List<Camera>());
    }

    public void Run(int frames)
    {
        for (int i = 0; i < frames; i++) Frame();
    }

    public static GameObject Prefab(GameObject model) => Assets.MainAssetBundle.LoadAsset<GameObject>(model.name.Replace("(Clone)", ""));

    // The animator's step: every bone back to its prefab pose; a crouch lowers the hips, a walk
    // swings the upper legs and bends the spine.
    void Animate(GameObject model)
    {
        var rest = new Dictionary<string, Transform>();
        foreach (Transform t in Prefab(model).GetComponentsInChildren<Transform>(true)) rest[t.name] = t;
        foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
            if (t != model.transform && rest.TryGetValue(t.name, out Transform r))
            {
                t.localPosition = r.localPosition;
                t.localRotation = r.localRotation;
                t.localScale = r.localScale;
            }
        Animator animator = model.GetComponent<Animator>();
        if (Crouch) animator.GetBoneTransform(HumanBodyBones.Hips).position -= Vector3.up * 0.2f;
        if (!Walk) return;
        // A stride of 0.7 s.
        float swing = 25f * Mathf.Sin(Time.time * 8.976f);
        Turn(animator, HumanBodyBones.LeftUpperLeg, swing);
        Turn(animator, HumanBodyBones.RightUpperLeg, -swing);
        Turn(animator, HumanBodyBones.Spine, 10f);
    }

    static void Turn(Animator animator, HumanBodyBones bone, float degrees)
    {
        Transform t = animator.GetBoneTransform(bone);
        t.localRotation = t.localRotation * Quaternion.Euler(degrees, 0f, 0f);
    }
}
