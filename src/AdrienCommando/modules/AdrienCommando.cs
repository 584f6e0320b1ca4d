/*
 * Adds a custom skin to the Commando body, loading meshes, materials and an icon from an asset
 * bundle embedded in the assembly. Start runs in a fixed order: it records the plugin instance,
 * hooks SkinDef.Apply through the dynamic skin manager, loads the bundle, defers skin creation
 * until the body catalog is available, hooks string loading to supply the skin's display name,
 * gives bundle materials the game's standard shader, and then registers the dynamic bone
 * modifications that read the bundle. When the catalog is ready, the skin is built with
 * SkinDef.Awake suppressed, appended to the body's skin list, and announced through an event that
 * hands it to the dynamic skin manager. The bundle, the manager, the extension and the stage
 * delegates are static fields shared by all these steps.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RuneFoxMods.DynamicSkins;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace AdrienCommando
{
    [BepInPlugin("com.PelroZo.AdrienCommando", "AdrienCommando", "1.0.0")]
    public class AdrienCommandoPlugin : BaseUnityPlugin
    {
        public delegate void VoidDelegate();
        /// <summary>
        /// Event payload for a newly added skin, carrying both the skin and the body prefab it was
        /// attached to.
        /// </summary>
        public class SkinAddedArgs : System.EventArgs
        {
            public SkinDef skinDef { get; }
            public GameObject bodyPrefab { get; }
            public SkinAddedArgs(SkinDef newSkinDef, GameObject newBodyPrefab)
            {
                skinDef = newSkinDef;
                bodyPrefab = newBodyPrefab;
            }
        }

        /// <summary>
        /// Wraps a failure while setting one skin field; its message is the field label given to
        /// TryCatchThrow and the inner exception is the original error, so the catch in
        /// AddCommandoBodyAdrienSkinDefSkin can report which field failed.
        /// </summary>
        private class FieldException : System.Exception
        {
            public FieldException(string message, System.Exception innerException) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Handlers for the plugin's four stages (before and after Start, before and after the body
        /// catalog step), which connect the dynamic skin manager to the skin built here.
        /// </summary>
        public class DynamicSkinExtension
        {
            //  This extension holds custom data for dynamic skins compatibilty
            //  This is interpreted by the DynamicSkinManager to Add values to its DynamicModificationList
            private Modification AdrienSkinDefEarLModification;
            private Modification AdrienSkinDefEarRModification;
            private Modification AdrienSkinDefTailBaseModification;

            /// <summary>
            /// Runs before the asset bundle is loaded, so it only touches the manager: it passes
            /// the plugin logger on, which needs Instance to be set already, and detours
            /// SkinDef.Apply so every skin application goes through the manager's SkinDefApply with
            /// the original method passed first.
            /// </summary>
            internal void BeforeStart()
            {
                AdrienCommandoPlugin._DynamicSkinManager.InstanceLogger = AdrienCommandoPlugin.Instance.Logger;
                new MonoMod.RuntimeDetour.Hook(typeof(SkinDef).GetMethod("Apply"), (System.Action<System.Action<SkinDef, GameObject>, SkinDef, GameObject>)AdrienCommandoPlugin._DynamicSkinManager.SkinDefApply).Apply();
            }

            /// <summary>
            /// Must run after the asset bundle is loaded, because each Modification is constructed
            /// with the bundle; the three steps depend on each other in this order, since dynamic
            /// bone data is attached to modifications that InitializeModifications creates and only
            /// then are they registered.
            /// </summary>
            internal void AfterStart()
            {
                InitializeModifications();
                InitializeDynamicBones();
                AddModificationsToList();
            }

            /// <summary>
            /// Subscribing here, before the skin is built, ensures the event raised at the end of
            /// AddCommandoBodyAdrienSkinDefSkin has a handler; with no handler, invoking the event
            /// throws and the generic catch logs a failed add even though the skin is already in
            /// the array.
            /// </summary>
            internal void BeforeBodyCatalogInit()
            {
                CommandoBodyAdrienSkinDefSkinAddedEvent += onSkinAdded;
            }

            internal void AfterBodyCatalogInit()
            {

            }

            /// <summary>
            /// Each modification names a prefab in the bundle, the bone it attaches to, the body
            /// and the skin's name token; the number passed here is passed again with the same
            /// modification in AddModificationsToList.
            /// </summary>
            private void InitializeModifications()
            {
                AdrienSkinDefEarLModification = new Modification("EarL.prefab", "head", "CommandoBody", "PELROZO_SKIN_ADRIENSKINDEF_NAME", 66, true, AdrienCommandoPlugin.assetBundle);
                AdrienSkinDefEarRModification = new Modification("EarR.prefab", "head", "CommandoBody", "PELROZO_SKIN_ADRIENSKINDEF_NAME", 61, true, AdrienCommandoPlugin.assetBundle);
                AdrienSkinDefTailBaseModification = new Modification("TailBase.prefab", "stomach", "CommandoBody", "PELROZO_SKIN_ADRIENSKINDEF_NAME", 71, true, AdrienCommandoPlugin.assetBundle);
            }

            /// <summary>
            /// The two ears get identical settings; their curves use ClampForever, so inputs
            /// outside the key range hold the end values, for example the first curve gives 1
            /// before 0 and 0.5153119 past 1.058251. The tail passes null in both curve slots
            /// instead.
            /// </summary>
            private void InitializeDynamicBones()
            {
                AdrienSkinDefEarLModification.dynamicBoneData = new DynamicBoneData("EarL", .200f, null, .050f, null, .700f, new(new[] { new Keyframe(0f, 1f), new Keyframe(0.837025f, 1f), new Keyframe(1.058251f, 0.5153119f) }) { preWrapMode = WrapMode.ClampForever, postWrapMode = WrapMode.ClampForever }, .300f, null, .100f, new(new[] { new Keyframe(-0.1958333f, 0.4528302f), new Keyframe(0.5215601f, 1.32836f), new Keyframe(1.259858f, 0.9192873f) }) { preWrapMode = WrapMode.ClampForever, postWrapMode = WrapMode.ClampForever }, 0.000f, new(0.000f, 0.000f, 0.000f), new(0.000f, 0.000f, 0.000f), new(0.000f, 0.000f, 0.000f), new(), new(), DynamicBone.FreezeAxis.None);
                AdrienSkinDefEarRModification.dynamicBoneData = new DynamicBoneData("EarR", .200f, null, .050f, null, .700f, new(new[] { new Keyframe(0f, 1f), new Keyframe(0.837025f, 1f), new Keyframe(1.058251f, 0.5153119f) }) { preWrapMode = WrapMode.ClampForever, postWrapMode = WrapMode.ClampForever }, .300f, null, .100f, new(new[] { new Keyframe(-0.1958333f, 0.4528302f), new Keyframe(0.5215601f, 1.32836f), new Keyframe(1.259858f, 0.9192873f) }) { preWrapMode = WrapMode.ClampForever, postWrapMode = WrapMode.ClampForever }, 0.000f, new(0.000f, 0.000f, 0.000f), new(0.000f, 0.000f, 0.000f), new(0.000f, 0.000f, 0.000f), new(), new(), DynamicBone.FreezeAxis.None);
                AdrienSkinDefTailBaseModification.dynamicBoneData = new DynamicBoneData("Tail", .200f, null, .050f, null, .700f, null, .500f, null, .150f, null, 0.000f, new(0.000f, 0.000f, 0.000f), new(0.000f, 0.000f, 0.000f), new(0.000f, 0.000f, 0.000f), new(), new(), DynamicBone.FreezeAxis.None);
            }

            /// <summary>
            /// Registers each modification under the skin's name token with the same number used
            /// when it was constructed.
            /// </summary>
            private void AddModificationsToList()
            {
                AdrienCommandoPlugin._DynamicSkinManager.AddModification("PELROZO_SKIN_ADRIENSKINDEF_NAME", 66, AdrienSkinDefEarLModification);
                AdrienCommandoPlugin._DynamicSkinManager.AddModification("PELROZO_SKIN_ADRIENSKINDEF_NAME", 61, AdrienSkinDefEarRModification);
                AdrienCommandoPlugin._DynamicSkinManager.AddModification("PELROZO_SKIN_ADRIENSKINDEF_NAME", 71, AdrienSkinDefTailBaseModification);
            }

            /// <summary>
            /// Only the skin is forwarded to the manager; the body prefab carried by the event is
            /// not used here.
            /// </summary>
            private static void onSkinAdded(System.Object sender, SkinAddedArgs e)
            {
                AdrienCommandoPlugin._DynamicSkinManager.AddSkinDef(e.skinDef);
            }
        }

        internal static AdrienCommandoPlugin Instance { get; private set; }
        /// <summary>
        /// Evaluates to null until Start sets Instance, so logging through it earlier would fail.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Collects every bundle material whose shader was swapped by
        /// LoadMaterialsWithReplacedShader.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        private static AssetBundle assetBundle;

        // DynamicSkins
        private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();
        /// <summary>
        /// Shared by the Apply detour, the modification list and the skin-added handler, so all
        /// three act on the same manager.
        /// </summary>
        private static RuneFoxMods.DynamicSkins.DynamicSkinManager _DynamicSkinManager = new RuneFoxMods.DynamicSkins.DynamicSkinManager();
        
        //  VoidDelegates to original start/body catalog initialization methods
        private static VoidDelegate BeforeStartDelegate;
        /// <summary>
        /// Each stage delegate gets the extension's handler added and is then invoked once by its
        /// matching Before/After method.
        /// </summary>
        private static VoidDelegate AfterStartDelegate;
        private static VoidDelegate BeforeBodyCatalogDelegate;
        private static VoidDelegate AfterBodyCatalogDelegate;

        /// <summary>
        /// Unity calls this once the plugin starts; the order of steps below matters, as noted on
        /// BeforeStart and AfterStart.
        /// </summary>
        private void Start()
        {
            Instance = this;
            BeforeStart();
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AdrienCommando.pelrozoadriencommando"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }
            // Skin creation waits here because it looks up the Commando prefab and writes into
            // BodyCatalog.skins, both of which need the catalog to be loaded.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // Hooks Language.LoadStrings so the skin's name token resolves to display text each
            // time a language loads.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (System.Action<System.Action<Language>, Language>)LanguageLoadStrings);
            ReplaceShaders();
            AfterStart();
        }

        /// <summary>
        /// Adds the extension's handler to the delegate and invokes the combined delegate.
        /// </summary>
        private void BeforeStart()
        {
            BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;
            BeforeStartDelegate?.Invoke();
        }

        private void AfterStart()
        {
            AfterStartDelegate += _DynamicSkinExtension.AfterStart;
            AfterStartDelegate?.Invoke();
        }

        private static void BeforeBodyCatalogInit()
        {
            BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;
            BeforeBodyCatalogDelegate?.Invoke();
        }

        private static void AfterBodyCatalogInit()
        {
            AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;
            AfterBodyCatalogDelegate?.Invoke();
        }

        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                "Assets/TexMat/AdrienMat.mat",
                "Assets/TexMat/BnubbleGun.mat",
                "Assets/TexMat/BnubbleGun001.mat");
        }

        /// <summary>
        /// The shader is loaded through Addressables and WaitForCompletion blocks until it is
        /// ready, so every material from the bundle is given the same loaded shader before being
        /// recorded.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            var materialShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var materialPath in materialPaths)
            {
                var mat = assetBundle.LoadAsset<Material>(materialPath);
                mat.shader = materialShader;
                materialsWithRoRShader.Add(mat);
            }
        }

        /// <summary>
        /// The original runs first so that its loaded strings cannot overwrite the token set
        /// afterwards.
        /// </summary>
        private static void LanguageLoadStrings(System.Action<Language> orig, Language self)
        {
            orig.Invoke(self);
            self.SetStringByToken("PELROZO_SKIN_ADRIENSKINDEF_NAME", "Adrien");
        }

        /// <summary>
        /// Hook target that never calls orig, so SkinDef.Awake does nothing while this hook is
        /// installed.
        /// </summary>
        private static void Nothing(System.Action<SkinDef> orig, SkinDef self)
        {

        }

        /// <summary>
        /// Runs once the body catalog is available; the Awake hook is removed right after the skin
        /// is built, so only this skin's creation skips Awake.
        /// </summary>
        private static void BodyCatalogInit()
        {
            BeforeBodyCatalogInit();

            var skinDefAwake = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);

            // Temporarily disable skin awake to preserve mesh properties prior to awake
            HookEndpointManager.Add(skinDefAwake, (System.Action<System.Action<SkinDef>, SkinDef>)Nothing);

            AddCommandoBodyAdrienSkinDefSkin();

            // Re-enable skin awake hook
            HookEndpointManager.Remove(skinDefAwake, (System.Action<System.Action<SkinDef>, SkinDef>)Nothing);

            AfterBodyCatalogInit();
        }

        /// <summary>
        /// Raised once the skin has been added; BeforeBodyCatalogInit attaches the extension's
        /// handler.
        /// </summary>
        private static event System.EventHandler<SkinAddedArgs> CommandoBodyAdrienSkinDefSkinAddedEvent;

        private static void CommandoBodyAdrienSkinDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            CommandoBodyAdrienSkinDefSkinAddedEvent.Invoke(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        /// <summary>
        /// Each check below logs a warning and returns without adding the skin when the body, its
        /// ModelLocator or its ModelSkinController is missing.
        /// </summary>
        private static void AddCommandoBodyAdrienSkinDefSkin()
        {
            string bodyName = "CommandoBody";
            string skinName = "AdrienSkinDef";

            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
                    return;
                }

                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
                    return;
                }

                // Passing true includes inactive renderers, so the indices used below count every
                // renderer under the model in hierarchy order.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                // Created while SkinDef.Awake is hooked to do nothing, so the fields set below are
                // not processed by Awake.
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                // Each field is set inside TryCatchThrow so that a failure is reported under that
                // field's label.
                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\AdrienCommando\\Icons\\AdrienSkinDefIcon.png");
                });

                skin.name = skinName;
                skin.nameToken = "PELROZO_SKIN_ADRIENSKINDEF_NAME";
                skin.rootObject = model;

                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = System.Array.Empty<SkinDef>();
                });

                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });

                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = System.Array.Empty<SkinDef.GameObjectActivation>();
                });

                TryCatchThrow("Renderer Infos", () =>
                {
                    // Each RendererInfo here and the MeshReplacement below use the same renderer
                    // indices (6, 3, 0), so each renderer gets both a material and a mesh from the
                    // bundle; if the model has fewer than seven renderers, the index throws and is
                    // reported under this label.
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/AdrienMat.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[6]  // Dynamic
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/BnubbleGun.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[3]  // Dynamic
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/BnubbleGun001.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[0]  // Dynamic mesh replacement
                        }
                    };
                });

                TryCatchThrow("Mesh Replacements", () =>
                {
                    // Meshes are matched to renderers by index in the same order as the renderer
                    // infos above; keep the two arrays aligned when editing either.
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\AdrienCommando\\Meshes\\BodyDyn.mesh"),
                            renderer = renderers[6],
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\AdrienCommando\\Meshes\\BnubbleGunMeshDyn.mesh"),
                            renderer = renderers[3],
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\AdrienCommando\\Meshes\\BnubbleGunMeshDyn.001.mesh"),
                            renderer = renderers[0],
                        }
                    };
                });

                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = System.Array.Empty<SkinDef.MinionSkinReplacement>();
                });

                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = System.Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });


                // Grows the array by one and puts the new skin last, for example three existing
                // skins at indices 0 to 2 become four with the new skin at index 3; the catalog
                // entry for this body is then set to the same array so catalog lookups see the new
                // skin.
                System.Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;

                // Raising the event passes the finished skin to the dynamic skin manager through
                // the handler subscribed in BeforeBodyCatalogInit.
                CommandoBodyAdrienSkinDefSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException ex)
            {
                // A field failure logs the field label from the wrapper and then the original
                // exception, not the wrapper.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
            }
            catch (System.Exception ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(ex);
            }
        }
        /// <summary>
        /// Rethrows any exception from the action as a FieldException labelled with the message; a
        /// null action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, System.Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (System.Exception ex)
            {
                throw new FieldException(message, ex);
            }
        }
    }
}
