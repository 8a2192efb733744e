/*
 * Base class for every suit; it loads the prefab named by the subclass. Each LateUpdate runs floor
 * clamping, the subclass AfterPose hook, cosmetic anchoring, visor hiding and eye height, in that
 * order. OnDestroy undoes the visor, eye height and cosmetic scale changes before the base
 * cleanup.
 */
using BepInEx.Configuration;
using UnityEngine;
using ModelReplacement;

namespace PelroMex;

public abstract class SuitReplacement : BodyReplacementBase {

    protected abstract string PrefabName { get; }

    private HideVisor hideVisor;

    private EyeHeight eyeHeight;

    private GameObject prefabAsset;

    protected override GameObject LoadAssetsAndReturnModel() {
        GameObject prefab = Assets.MainAssetBundle.LoadAsset<GameObject>(PrefabName);
        // Tunes the loaded prefab itself before it is returned as the model.
        CosmeticTuning.Apply(prefab, Plugin.Instance.Config);
        return prefab;
    }

    public override void LateUpdate() {
        base.LateUpdate();

        if (prefabAsset == null) prefabAsset = Assets.MainAssetBundle.LoadAsset<GameObject>(PrefabName);
        FloorClamp.Apply(replacementModel, prefabAsset, controller);
        FloorClamp.Apply(replacementModelShadow, prefabAsset, controller);

        AfterPose();

        // Runs after AfterPose, so cosmetics follow the pose that step sets.
        CosmeticTuning.PlaceOnAnchors(this);

        (hideVisor ??= new HideVisor(this)).Update();

        // Created once, when the model first exists; a later model swap does not register again.
        if (eyeHeight == null && replacementModel != null) {
            eyeHeight = new EyeHeight(this, replacementModel);
            ItemAnchors.Register(this, replacementModel);
        }
        eyeHeight?.Update();
    }

    protected virtual void AfterPose() { }

    protected override void OnDestroy() {
        hideVisor?.Restore();
        eyeHeight?.Restore();
        CosmeticTuning.OnRemoved(this);
        base.OnDestroy();
    }
}

public class MRMUSHROOMCHILD : SuitReplacement { protected override string PrefabName => "MushroomChild"; }
public class MRBABBLONG : SuitReplacement { protected override string PrefabName => "Babblong"; }
public class MRABRA : SuitReplacement { protected override string PrefabName => "Abra"; }
public class MRRIKU : SuitReplacement { protected override string PrefabName => "Riku"; }
public class MRPIGEON : SuitReplacement { protected override string PrefabName => "Pigeon"; }
