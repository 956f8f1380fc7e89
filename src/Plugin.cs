/*
 * Registers a rideable bicycle building piece by cloning the game's Cart prefab, stripping it to
 * the parts the chassis keeps, and retuning its rigidbody, network sync, build cost, cargo
 * container and wear. It then attaches a controller and a built model, and adds the piece to the
 * Hammer's Crafting category. Awake binds admin-only pedaling settings, applies the Harmony
 * patches, adds English text and a HUD, and defers registration until vanilla prefabs exist. The
 * patches check the player's BikeSeat or BikeController.Occupied to block controls, removal and
 * cargo access while someone rides.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PedalBike {
    // Native cart rig turned into a bicycle.
    [BepInPlugin(Id, "Pedal Bike", Version)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class BikePlugin : BaseUnityPlugin {
        /// <summary>
        /// Id serves both as the BepInEx plugin GUID and as the Harmony instance id, so UnpatchSelf
        /// removes exactly the patches applied in Awake.
        /// </summary>
        public const string Id ="cytatec.valheim.pedalbike", Version ="0.1.11";
        public const string PrefabName="Cytatec_PedalBike";
        internal static BikePlugin Instance;
        internal ConfigEntry<float> CruiseSpeed, SprintSpeed;
        internal ConfigEntry<float> PedalCost, SprintCost;
        /// <summary>
        /// registered is set only after a successful AddPiece and stops Register from running
        /// twice.
        /// </summary>
        private Harmony harmony; private bool registered;
        /// <summary>
        /// A null graphics device means nothing can be drawn, so Register skips rendering the piece
        /// icon.
        /// </summary>
        internal static bool Headless => SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null;
        // Admin-only: these appear in the host's Configuration Manager so the server can
        // retune the engine for everyone, and clients cannot change them.
        private ConfigEntry<float> Setting(string key,float value,float min,float max,string description) =>
            Config.Bind("Pedaling",key,value,new ConfigDescription(description,new AcceptableValueRange<float>(min,max),
                new ConfigurationManagerAttributes { IsAdminOnly=true }));
        private void Awake() {
            Instance=this;
            // The maximums come from BikeRules limits, so the host cannot set a speed above them.
            CruiseSpeed=Setting("CruiseSpeed",20f,5f,BikeRules.CruiseLimitKmh,"Pedaling speed in km/h.");
            SprintSpeed=Setting("SprintSpeed",30f,5f,BikeRules.SpeedLimitKmh,"Sprint pedaling speed in km/h.");
            PedalCost=Setting("PedalCost",4f,0f,20f,"Stamina spent per second of pedaling.");
            SprintCost=Setting("SprintCost",10f,0f,40f,"Stamina spent per second of sprint pedaling.");
            // PatchAll applies every [HarmonyPatch] class in this assembly, including the four
            // patch classes in this namespace.
            this.harmony=new Harmony(Id); this.harmony.PatchAll(typeof(BikePlugin).Assembly);
            LocalizationManager.Instance.GetLocalization().AddTranslation("English",new Dictionary<string,string>{
                {"pb_name","Pedal Bike"},{"pb_desc","A one-rider bicycle on the cart's wheels, pedaled with stamina, with an 8-slot cargo chest."},
                {"pb_cargo","Bike Cargo"},{"pb_rider","Pedal Bike"},{"pb_sit","Ride"},{"pb_busy","The bike is in use."}});
            gameObject.AddComponent<BikeHUD>();
            // Register needs Cart, piece_workbench and item prefabs, which PrefabManager only
            // returns once vanilla prefabs are loaded.
            PrefabManager.OnVanillaPrefabsAvailable+=this.Register;
        }
        internal static GameObject Native(string name) {
            GameObject prefab=PrefabManager.Instance.GetPrefab(name);
            // Throwing rather than returning null makes any missing prefab abort Register's try
            // block instead of producing a half-built bike.
            if(!prefab) throw new InvalidOperationException("Native prefab missing: "+name);
            return prefab;
        }
        private void Register() {
            if(this.registered) return;
            // Unsubscribing before the try means a failed registration is logged once and not
            // retried on later events.
            PrefabManager.OnVanillaPrefabsAvailable-=this.Register;
            try{
                // Every model part path is checked on its source prefab before any cloning, so a
                // missing part fails before a prefab is created.
                foreach(NativePart part in ModelSpec.Parts()) if(!Native(part.Prefab).transform.Find(part.Path)) throw new InvalidOperationException("Native model path missing: "+part.Prefab+"/"+part.Path);
                GameObject go=PrefabManager.Instance.CreateClonedPrefab(PrefabName,Native("Cart"));
                // An active clone aborts registration, so the stripping below only touches a
                // prefab whose components are not running.
                if(go.activeInHierarchy) throw new InvalidOperationException("Bike prefab must be inactive during registration.");
                Vagon vagon=go.GetComponent<Vagon>();
                // Retain runs while the Vagon still exists; the returned rig is kept by the filter
                // on the next line and later decides which children survive.
                BikeCartRig chassis=BikeCartRig.Retain(go,vagon);
                // Only BikeCartRig, ZNetView, ZSyncTransform, Piece and WearNTear survive, so
                // Vagon and every other cart behaviour are removed.
                foreach(MonoBehaviour behaviour in go.GetComponents<MonoBehaviour>()) if(behaviour is not BikeCartRig && behaviour is not ZNetView && behaviour is not ZSyncTransform && behaviour is not Piece && behaviour is not WearNTear) UnityEngine.Object.DestroyImmediate(behaviour);
                foreach(Joint joint in go.GetComponents<Joint>()) UnityEngine.Object.DestroyImmediate(joint);
                foreach(LODGroup lod in go.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);
                // Children are walked from the last index down because destroying one shifts later
                // indices; with three children, deleting index 0 first would skip the old index 1.
                for(int i=go.transform.childCount-1;i>=0;i--){ Transform child=go.transform.GetChild(i); if(!chassis.Keeps(child)) UnityEngine.Object.DestroyImmediate(child.gameObject); }
                foreach(Collider collider in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(collider);

                Rigidbody body=go.GetComponent<Rigidbody>();
                // Mass and linear damping are copied from the Cart, while the body is made fully
                // free and gravity-driven.
                body.mass=Native("Cart").GetComponent<Rigidbody>().mass; body.isKinematic=false; body.useGravity=true; body.constraints=RigidbodyConstraints.None;
                // The center of mass sits low and behind the root, with angular damping of 1.5.
                body.centerOfMass=new Vector3(0f,.22f,-.25f); body.linearDamping=Native("Cart").GetComponent<Rigidbody>().linearDamping; body.angularDamping=1.5f;
                body.solverIterations=12; body.solverVelocityIterations=4; body.interpolation=RigidbodyInterpolation.Interpolate; body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;

                // m_persistent keeps the bike in the world save.
                ZNetView netView=go.GetComponent<ZNetView>(); netView.m_persistent=true; netView.m_distant=true;
                // Only position and rotation are synced; body velocity sync is switched off.
                ZSyncTransform sync=go.GetComponent<ZSyncTransform>(); if(!sync) sync=go.AddComponent<ZSyncTransform>(); sync.m_syncPosition=true; sync.m_syncRotation=true; sync.m_syncBodyVelocity=false;
                // The piece costs 20 Wood and 5 BronzeNails and needs a workbench.
                Piece piece=go.GetComponent<Piece>(); piece.m_name="$pb_name"; piece.m_description="$pb_desc"; piece.m_craftingStation=Native("piece_workbench").GetComponent<CraftingStation>(); piece.m_resources=new[]{Cost("Wood",20),Cost("BronzeNails",5)}; piece.m_noInWater=false; piece.m_comfort=0; piece.m_comfortObject=null; piece.m_canBeRemoved=true;
                // A 4 by 2 grid gives the 8 cargo slots; the background, effects and loot prefab
                // are copied from the Cart's container, and the chest is private and checks guard
                // stones.
                Container cargo=go.AddComponent<Container>(); Container nativeCargo=Native("Cart").GetComponentInChildren<Container>(true); if(!nativeCargo) throw new InvalidOperationException("Native cargo settings missing."); cargo.m_name="$pb_cargo"; cargo.m_width=4; cargo.m_height=2; cargo.m_bkg=nativeCargo.m_bkg; cargo.m_openEffects=nativeCargo.m_openEffects; cargo.m_closeEffects=nativeCargo.m_closeEffects; cargo.m_defaultItems=nativeCargo.m_defaultItems; cargo.m_destroyedLootPrefab=nativeCargo.m_destroyedLootPrefab; cargo.m_wagon=null; cargo.m_rootObjectOverride=null; cargo.m_open=cargo.m_closed=null; cargo.m_checkGuardStone=true; cargo.m_privacy=Container.PrivacySetting.Private; cargo.m_autoDestroyEmpty=false;

                BikeController controller=go.AddComponent<BikeController>();
                GameObject model=BikeModel.Build(go,controller);
                chassis.ApplyMaterial(model);
                // All three wear states point at the same model, so damage never swaps meshes;
                // health is 600.
                WearNTear wear=go.GetComponent<WearNTear>(); wear.m_new=wear.m_worn=wear.m_broken=model; wear.m_wet=null; wear.m_snowBroken=null; wear.m_snow=wear.m_snowWorn=null; wear.m_noSupportWear=false; wear.m_noRoofWear=false; wear.m_supports=false; wear.m_staticPosition=false; wear.m_snowDamageImmune=true; wear.m_ashDamageImmune=true; wear.m_burnable=false; wear.m_health=600f; wear.m_fragmentRoots=new[]{model}; wear.m_nonSolidRenderers=new List<Renderer>();

                // A failed icon render is only a warning; the piece then keeps whatever icon it
                // already had.
                if(!Headless) try{ Sprite item=RenderManager.Instance.Render(model,RenderManager.IsometricRotation); if(item) piece.m_icon=item; }catch(Exception e){ Logger.LogWarning("Bike icon render: "+e.Message); }
                PieceManager manager=PieceManager.Instance; CustomPiece custom=new CustomPiece(go,"Hammer",false){ Usage=new[]{"Crafting"}};
                // A false result throws into the catch below, leaving registered false.
                if(!manager.AddPiece(custom)) throw new InvalidOperationException("Could not register bicycle.");
                this.registered=true; Logger.LogInfo("Pedal Bike ready: single rider, Wood20/BronzeNails5, 8 cargo slots, 30-degree front steering, native Cart chassis/wheels/joints with stamina pedal drive.");
            } catch(Exception error) { Logger.LogError("Pedal Bike registration failed: "+error); }
        }
        /// <summary>
        /// m_recover returns the materials when the piece is removed.
        /// </summary>
        private static Piece.Requirement Cost(string item,int count)=> new Piece.Requirement { m_resItem=Native(item).GetComponent<ItemDrop>(), m_amount=count, m_recover=true };
        /// <summary>
        /// Both logging helpers do nothing once Instance is cleared in OnDestroy.
        /// </summary>
        internal static void LogRide(string message) { if(Instance) Instance.Logger.LogInfo(message); }
        internal static void Error(string text,Exception error) { if(Instance) Instance.Logger.LogError(text+": "+error); }
        /// <summary>
        /// OnDestroy undoes Awake's subscription and patches and releases the bike camera.
        /// </summary>
        private void OnDestroy() { BikeCamera.Release(); PrefabManager.OnVanillaPrefabsAvailable-=this.Register; if(this.harmony!=null) this.harmony.UnpatchSelf(); Instance=null; }
    }

    // Seated rider: the player's own movement and actions are cleared while on the bike.
    [HarmonyPatch(typeof(Player),"SetControls")]
    internal static class RidingControls {
        private static void Prefix(Player __instance,ref Vector3 movedir,
            ref bool attack,ref bool attackHold,ref bool secondaryAttack,ref bool secondaryAttackHold,
            ref bool block,ref bool blockHold,ref bool jump,ref bool crouch,ref bool run,ref bool autoRun,ref bool dodge) {
            // Only a BikeSeat controller triggers this; other doodads and normal walking keep
            // their input.
            if(!(__instance.GetDoodadController() is BikeSeat)) return;
            // Zeroing movedir and every action flag stops the player from walking, attacking,
            // blocking, jumping, crouching, running or dodging while seated.
            movedir=Vector3.zero;
            attack=attackHold=secondaryAttack=secondaryAttackHold=block=blockHold=jump=crouch=run=autoRun=dodge=false;
        }
    }

    // A rider keeps the bike physically present; the game must not remove it while occupied.
    [HarmonyPatch(typeof(WearNTear),"CanBeRemoved")]
    internal static class RiderRemoval {
        private static void Postfix(WearNTear __instance,ref bool __result) {
            BikeController bike=__instance.GetComponent<BikeController>();
            // The postfix can only turn removal off; an empty bike keeps the original answer.
            if(bike && bike.Occupied) __result=false;
        }
    }

    // Keep inventory closed while a rider occupies the bike, including network open requests.
    [HarmonyPatch(typeof(Container),"Interact")]
    internal static class RidingCargo {
        private static bool Prefix(Container __instance,ref bool __result) {
            BikeController bike=__instance.GetComponent<BikeController>();
            // Returning false skips the original Interact and reports the interaction as
            // unhandled.
            if(bike && bike.Occupied) { __result=false; return false; }
            return true;
        }
    }
    [HarmonyPatch(typeof(Container),"RPC_RequestOpen")]
    internal static class RidingCargoRequest {
        /// <summary>
        /// __0 is the first argument of RPC_RequestOpen, passed back as the target of the reply.
        /// </summary>
        private static bool Prefix(Container __instance,long __0) {
            BikeController bike=__instance.GetComponent<BikeController>();
            if(!bike || !bike.Occupied) return true;
            ZNetView view=__instance.GetComponent<ZNetView>();
            // Only the owner answers, with false, so the requester is refused; a non-owner just
            // drops the request.
            if(view && view.IsValid() && view.IsOwner()) view.InvokeRPC(__0,"RPC_OpenResponse",false);
            return false;
        }
    }
}
