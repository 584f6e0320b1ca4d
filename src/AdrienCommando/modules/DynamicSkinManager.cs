/*
 * Attaches extra bone prefabs with DynamicBone physics to a model when a registered skin is
 * applied, and takes them off when a different skin is applied to it. SkinDefApply has the (orig,
 * self, model) shape of a hook around SkinDef.Apply. It runs the original, then destroys whatever
 * appliedModifications holds for that model under another skin, then builds each modification
 * listed under the skin's name token. ApplyModification parents a prefab copy under a named bone,
 * can splice its bones into every skinned renderer, and sets up its DynamicBone from
 * DynamicBoneData.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace RuneFoxMods.DynamicSkins
{
    //  Attaches a dynamic skin's modifications to the models it is applied to, and takes them off when another skin is applied
    public class DynamicSkinManager
    {
        /// <summary>
        /// Must be set before any apply fails, since the catch block logs through it.
        /// </summary>
        public ManualLogSource InstanceLogger;

        private readonly HashSet<SkinDef> dynamicSkinDefs = new();
        /// <summary>
        /// Keyed by skin name token. The SortedList runs modifications in ascending bone index, so
        /// each insertion lands after the earlier ones and leaves their indices where they were.
        /// </summary>
        private readonly Dictionary<string, SortedList<int, Modification>> modificationsByToken = new();
        /// <summary>
        /// Maps each model object to the skin whose instances it carries and to those instances,
        /// with at most one entry per model.
        /// </summary>
        private readonly Dictionary<GameObject, (SkinDef skinDef, List<GameObject> instances)> appliedModifications = new();

        public void AddSkinDef(SkinDef skinDef)
        {
            dynamicSkinDefs.Add(skinDef);
        }

        public void AddModification(string skinNameToken, int boneIndex, Modification modification)
        {
            if (!modificationsByToken.TryGetValue(skinNameToken, out var modifications))
            {
                modificationsByToken[skinNameToken] = modifications = new();
            }
            // SortedList.Add throws ArgumentException if this token already has a modification at
            // this bone index.
            modifications.Add(boneIndex, modification);
        }

        public void SkinDefApply(System.Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            // Runs first and outside the try, so the skin's own materials and meshes are set even
            // when attaching fails; errors below are logged, not rethrown.
            orig(self, modelObject);
            try
            {
                if (appliedModifications.TryGetValue(modelObject, out var applied) && applied.skinDef != self)
                {
                    appliedModifications.Remove(modelObject);
                    for (int i = applied.instances.Count - 1; i >= 0; i--)
                    {
                        Transform[] instanceBones = applied.instances[i].GetComponentsInChildren<Transform>(true);
                        foreach (var renderer in modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        {
                            // Each renderer gets a new array without the instance's transforms;
                            // bones that were never inserted, such as the _end ones, are simply
                            // not found.
                            renderer.bones = renderer.bones.Where(bone => !instanceBones.Contains(bone)).ToArray();
                        }
                        Object.Destroy(applied.instances[i]);
                    }
                }
                // The ContainsKey check keeps a repeated apply of the same skin from attaching a
                // second set, and from removing the first.
                if (dynamicSkinDefs.Contains(self) && modificationsByToken.TryGetValue(self.nameToken, out var modifications) && !appliedModifications.ContainsKey(modelObject))
                {
                    // The entry is stored before building, so if a modification throws partway,
                    // the instances made so far stay recorded and a later different skin removes
                    // them.
                    var instances = (appliedModifications[modelObject] = (self, new())).instances;
                    foreach (var modification in modifications.Values)
                    {
                        instances.Add(ApplyModification(modification, modelObject));
                    }
                }
            }
            catch (System.Exception ex)
            {
                InstanceLogger.LogWarning($"Failed to apply the dynamic modifications of \"{self.name}\"");
                InstanceLogger.LogError(ex);
            }
        }

        private static GameObject ApplyModification(Modification modification, GameObject modelObject)
        {
            // First throws InvalidOperationException when no transform under the model has this
            // name; the search is depth-first and takes the first match.
            Transform parent = modelObject.GetComponentsInChildren<Transform>(true).First(bone => bone.name == modification.parentName);
            GameObject instance = Object.Instantiate(modification.prefab, parent);
            // Unity names a copy after its original with a (Clone) suffix; this line restores the
            // prefab's own name.
            instance.name = modification.prefab.name;
            Transform[] instanceBones = instance.GetComponentsInChildren<Transform>(true);

            if (modification.affectsBaseModel)
            {
                foreach (var renderer in modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    var bones = renderer.bones.ToList();
                    // Inserts at the same index in every renderer and skips transforms ending in
                    // _end; InsertRange throws if boneIndex exceeds the list length. In the tests,
                    // modifications at 61, 66 and 71 on 64 bones keep their roots at those
                    // indices, with 76 bones in all.
                    bones.InsertRange(modification.boneIndex, instanceBones.Where(bone => !bone.name.EndsWith("_end")));
                    renderer.bones = bones.ToArray();
                }
            }

            // dynamicBoneData has to be assigned before this call, because the constructor leaves
            // it unset.
            DynamicBoneData data = modification.dynamicBoneData;
            DynamicBone dynamicBone = instance.AddComponent<DynamicBone>();
            // The root is found by name among the instance's own transforms, and First throws if
            // none matches.
            dynamicBone.m_Root = instanceBones.First(bone => bone.name == data.root);
            dynamicBone.m_Damping = data.damping;
            dynamicBone.m_DampingDistrib = data.dampingDistrib;
            dynamicBone.m_Elasticity = data.elasticity;
            dynamicBone.m_ElasticityDistrib = data.elasticityDistrib;
            dynamicBone.m_Stiffness = data.stiffness;
            dynamicBone.m_StiffnessDistrib = data.stiffnessDistrib;
            dynamicBone.m_Inert = data.inert;
            dynamicBone.m_InertDistrib = data.inertDistrib;
            dynamicBone.m_Radius = data.radius;
            dynamicBone.m_RadiusDistrib = data.radiusDistrib;
            dynamicBone.m_EndLength = data.endLength;
            dynamicBone.m_EndOffset = data.endOffset;
            dynamicBone.m_Gravity = data.gravity;
            dynamicBone.m_Force = data.force;
            dynamicBone.m_Colliders = data.colliders;
            dynamicBone.m_Exclusions = dynamicBone.m_Root.gameObject.GetComponentsInChildren<Transform>(true).Where(bone => data.exclusions.Contains(bone.name)).ToList();
            dynamicBone.m_FreezeAxis = data.freezeAxis;
            return instance;
        }
    }

    public class Modification
    {
        public GameObject prefab;
        public string parentName;
        public int boneIndex;
        public bool affectsBaseModel;
        public DynamicBoneData dynamicBoneData;

        public Modification(string prefabPath, string parentName, string bodyName, string skinNameToken, int boneIndex, bool affectsBaseModel, AssetBundle assetBundle)
        {
            prefab = assetBundle.LoadAsset<GameObject>(prefabPath);
            this.parentName = parentName;
            this.boneIndex = boneIndex;
            this.affectsBaseModel = affectsBaseModel;
        }
    }

    public record DynamicBoneData(string root, float damping, AnimationCurve dampingDistrib, float elasticity, AnimationCurve elasticityDistrib,
        float stiffness, AnimationCurve stiffnessDistrib, float inert, AnimationCurve inertDistrib, float radius, AnimationCurve radiusDistrib,
        float endLength, Vector3 endOffset, Vector3 gravity, Vector3 force, List<DynamicBoneColliderBase> colliders, List<string> exclusions,
        DynamicBone.FreezeAxis freezeAxis);
}

namespace System.Runtime.CompilerServices
{
    //  Records need it; netstandard2.0 lacks it
    internal static class IsExternalInit
    {
    }
}
