// Stand-in for Risk of Rain 2: its skins, body catalog, language and DynamicBone, with no gameplay or physics
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        public struct GameObjectActivation
        {
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
        }

        /// <summary>
        /// Only sets each renderer's material and mesh, whereas the game's Apply also handles the
        /// skin's other parts, such as game object activations.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(GameObject modelObject)
        {
            foreach (var rendererInfo in rendererInfos)
            {
                rendererInfo.renderer.sharedMaterial = rendererInfo.defaultMaterial;
            }
            foreach (var meshReplacement in meshReplacements)
            {
                ((SkinnedMeshRenderer)meshReplacement.renderer).sharedMesh = meshReplacement.mesh;
            }
        }
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public enum BodyIndex
    {
        None = -1
    }

    public class ResourceAvailability
    {
        private bool available;
        private System.Action onAvailable;

        public void CallWhenAvailable(System.Action callback)
        {
            onAvailable += callback;
            if (available)
            {
                MakeAvailable();
            }
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs;

        public static readonly ResourceAvailability availability = new();
        public static SkinDef[][] skins;

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = new SkinDef[newBodyPrefabs.Length][];
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(bodyPrefab => bodyPrefab.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)System.Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public Renderer renderer;
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> stringsByToken = new();

        /// <summary>
        /// Loads nothing here; the game's LoadStrings reads the language's string files.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings()
        {
        }

        public void SetStringByToken(string token, string localizedString) => stringsByToken[token] = localizedString;

        /// <summary>
        /// Throws KeyNotFoundException on an unknown token, where the game returns the token
        /// itself.
        /// </summary>
        public string GetLocalizedStringByToken(string token) => stringsByToken[token];
    }
}

public class DynamicBone : MonoBehaviour
{
    public Transform m_Root;
    public float m_Damping;
    public AnimationCurve m_DampingDistrib;
    public float m_Elasticity;
    public AnimationCurve m_ElasticityDistrib;
    public float m_Stiffness;
    public AnimationCurve m_StiffnessDistrib;
    public float m_Inert;
    public AnimationCurve m_InertDistrib;
    public float m_Radius;
    public AnimationCurve m_RadiusDistrib;
    public float m_EndLength;
    public Vector3 m_EndOffset;
    public Vector3 m_Gravity;
    public Vector3 m_Force;
    public List<DynamicBoneColliderBase> m_Colliders;
    public List<Transform> m_Exclusions;
    public FreezeAxis m_FreezeAxis;

    public enum FreezeAxis
    {
        None
    }
}

public class DynamicBoneColliderBase : MonoBehaviour
{
}
