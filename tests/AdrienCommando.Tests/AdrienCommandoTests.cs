/*
 * Runs the plugin under the host through xUnit. Static fields start the host once, keep the
 * Commando model and its skins, and fetch the plugin's private BodyCatalogInit by reflection so
 * that tests can rerun catalog setup. The tests check the shader, the name string, the renderer,
 * material and mesh lists, warnings for malformed bodies, and the attaching and removing of
 * DynamicBones. All the tests share one body and one catalog, so the tests that change them set
 * them back at their end.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AdrienCommando;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

public class AdrienCommandoTests
{
    private static readonly GameObject body = Host.Start();
    private static readonly GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
    private static readonly SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
    /// <summary>
    /// GetMethod gives null if the name or the binding flags don't match, which makes every Invoke
    /// below throw.
    /// </summary>
    private static readonly MethodInfo bodyCatalogInit = typeof(AdrienCommandoPlugin).GetMethod("BodyCatalogInit", BindingFlags.NonPublic | BindingFlags.Static);

    // The host starts once, before any test runs
    static AdrienCommandoTests()
    {
    }

    [Fact]
    public void StartGivesTheSkinMaterialsTheGameShader()
    {
        // The stub hands out one object per key, so Assert.Same shows that the materials use the
        // shader loaded for exactly this key.
        Shader shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
        Assert.All(skins[1].rendererInfos, info => Assert.Same(shader, info.defaultMaterial.shader));
    }

    [Fact]
    public void LoadedStringsNameTheSkin()
    {
        var language = new Language();
        language.LoadStrings();
        Assert.Equal("Adrien", language.GetLocalizedStringByToken("PELROZO_SKIN_ADRIENSKINDEF_NAME"));
    }

    [Fact]
    public void TheBodyCatalogGetsTheSkin()
    {
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
        Assert.Same(skins, BodyCatalog.skins[1]);
        Assert.Equal(("AdrienSkinDef", "AdrienSkinDefIcon"), (skins[1].name, skins[1].icon.name));
        // Zip pairs each renderer info with the mesh replacement at the same position; renderers
        // are numbered in hierarchy order.
        Assert.Equal(new[] { (renderers[6], "AdrienMat", "BodyDyn"), (renderers[3], "BnubbleGun", "BnubbleGunMeshDyn"), (renderers[0], "BnubbleGun001", "BnubbleGunMeshDyn.001") },
            skins[1].rendererInfos.Zip(skins[1].meshReplacements, (info, replacement) => (info.renderer, info.defaultMaterial.name, replacement.mesh.name)));
    }

    [Fact]
    public void BrokenBodiesGetAWarningAndNoSkin()
    {
        var noSkinController = new GameObject("CommandoBody");
        noSkinController.AddComponent<ModelLocator>().modelTransform = new GameObject("model").transform;
        GameObject fewRenderers = Host.BuildCommandoBody(6);
        // The cases are only a CaptainBody, a body without ModelLocator, a model without
        // ModelSkinController, and a six-renderer body where the skin needs index 6.
        foreach (var (bodyPrefab, warning) in new[] { (new GameObject("CaptainBody"), "doesn't exist"), (new GameObject("CommandoBody"), "\"ModelLocator\""), (noSkinController, "\"ModelSkinController\""), (fewRenderers, "issue: Renderer Infos") })
        {
            var log = new StringWriter();
            Console.SetOut(log);
            BodyCatalog.SetBodyPrefabs(new[] { bodyPrefab });
            bodyCatalogInit.Invoke(null, null);
            Assert.Matches("^\\[Warning:AdrienCommando\\] Failed to add [\\s\\S]*" + warning, log.ToString());
            // SetBodyPrefabs made a fresh slot array, so a null slot means nothing was written for
            // the broken body.
            Assert.Null(BodyCatalog.skins[0]);
        }
        Assert.Single(fewRenderers.GetComponentsInChildren<ModelSkinController>(true)[0].skins);
        BodyCatalog.SetBodyPrefabs(new[] { new GameObject("CaptainBody"), body });
        BodyCatalog.skins[1] = skins;
    }

    [Fact]
    public void TheSkinAttachesSwingingPartsOnceAndAnotherSkinTakesThemOff()
    {
        SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        Transform[] bones = renderers[0].bones;
        // With no bone named head, ApplyModification's First throws, so the next Apply logs a
        // warning and an InvalidOperationException while still setting the material.
        bones[9].name = "neck";
        var log = new StringWriter();
        Console.SetOut(log);
        skins[1].Apply(model);
        Assert.Matches("Warning:AdrienCommando.*\n.*Error.*InvalidOperationException", log.ToString());
        Assert.Equal("AdrienMat", renderers[6].sharedMaterial.name);
        bones[9].name = "head";
        // Clears what was attached before the failure, since appliedModifications had already
        // recorded the skin.
        skins[0].Apply(model);

        skins[1].Apply(model);
        skins[1].Apply(model);
        var tail = model.GetComponentsInChildren<DynamicBone>(true)[0];
        bodyCatalogInit.Invoke(null, null);
        // The rerun adds more SkinDefs. The third counts as another skin, so the tail attached for
        // skins[1] is destroyed and new instances are attached.
        BodyCatalog.skins[1][2].Apply(model);
        BodyCatalog.skins[1] = skins;
        Assert.Null(tail.transform.parent);
        DynamicBone[] dynamicBones = model.GetComponentsInChildren<DynamicBone>(true);
        Assert.Equal(new[] { ("stomach", "Tail", .7f, .5f, .15f), ("head", "EarR", .7f, .3f, .1f), ("head", "EarL", .7f, .3f, .1f) },
            dynamicBones.Select(bone => (bone.transform.parent.name, bone.m_Root.name, bone.m_Stiffness, bone.m_Inert, bone.m_Radius)));
        // Gives the bone indices of Tail, EarR and EarL, then the bone count: 64 base bones plus
        // 12 inserted ones.
        Assert.All(renderers, renderer => Assert.Equal(new[] { 71, 61, 66, 76 }, dynamicBones.Select(bone => Array.IndexOf(renderer.bones, bone.transform)).Append(renderer.bones.Length)));

        skins[0].Apply(model);
        Assert.Empty(model.GetComponentsInChildren<DynamicBone>(true));
        Assert.All(renderers, renderer => Assert.Equal(bones, renderer.bones));
    }
}
