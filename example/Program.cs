// The host's part on the stand-ins, and what came of each step
using System;
using System.Linq;
using AdrienCommando;
using RoR2;
using UnityEngine;

// Starts the host so the plugin adds its skin to a Commando body. It then prints the body's
// catalog skins and the added skin's localized name. Last, it applies that skin twice and the
// default once, and after each apply prints the bone count, material, shader and mesh of every
// renderer, plus every attached DynamicBone with its parent, bone index and root.
GameObject model = Host.Start().GetComponent<ModelLocator>().modelTransform.gameObject;
SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
Console.WriteLine($"Skins: {string.Join(", ", BodyCatalog.skins[1].Select(skin => skin.name))}");
var language = new Language();
// The stub's LoadStrings does nothing and GetLocalizedStringByToken throws on an unknown token, so
// the next line prints only if something hooked onto LoadStrings stored the skin's token.
language.LoadStrings();
Console.WriteLine($"{skins[1].nameToken}: {language.GetLocalizedStringByToken(skins[1].nameToken)}");
// The second apply of the same skin shows that nothing gets attached twice; the default skin,
// applied last, shows the attachments taken off again.
foreach (SkinDef skin in new[] { skins[1], skins[1], skins[0] })
{
    skin.Apply(model);
    SkinnedMeshRenderer[] renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
    Console.WriteLine($"Applied {skin.name}: {renderers[0].bones.Length} bones; {string.Join(", ", renderers.Select(renderer => $"{renderer.sharedMaterial.name} ({renderer.sharedMaterial.shader?.name}) {renderer.sharedMesh.name}"))}");
    Console.WriteLine($"  attached: {string.Join(", ", model.GetComponentsInChildren<DynamicBone>(true).Select(bone => $"{bone.name} under {bone.transform.parent.name} at {Array.IndexOf(renderers[0].bones, bone.transform)} swings {bone.m_Root.name}"))}");
}

public static class Host
{
    // BepInEx loads its plugins before the game makes its body catalog available
    public static GameObject Start()
    {
        // Seven renderers, because the skin refers to renderer index 6; the tests build a body
        // with six to get a warning.
        GameObject body = BuildCommandoBody(7);
        // CaptainBody fills index 0, so the Commando body's catalog index and skin slot are both
        // 1.
        BodyCatalog.SetBodyPrefabs(new[] { new GameObject("CaptainBody"), body });
        new GameObject("BepInEx_Manager").AddComponent<AdrienCommandoPlugin>();
        BodyCatalog.availability.MakeAvailable();
        return body;
    }

    // Skinned mesh renderers sharing a skeleton of 64 bones, and a default skin
    public static GameObject BuildCommandoBody(int rendererCount)
    {
        var body = new GameObject("CommandoBody");
        var model = new GameObject("mdlCommandoDualies");
        model.transform.SetParent(body.transform);
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        // Bones 3 and 9 get the names that the skin's attachments look up as their parents; the
        // others are just numbered.
        Transform[] bones = Enumerable.Range(0, 64).Select(i => new GameObject(i == 3 ? "stomach" : i == 9 ? "head" : $"bone{i}").transform).ToArray();
        SkinnedMeshRenderer[] renderers = Enumerable.Range(0, rendererCount).Select(i => new GameObject($"mesh{i}").AddComponent<SkinnedMeshRenderer>()).ToArray();
        foreach (var part in bones.Concat(renderers.Select(renderer => renderer.transform)))
        {
            part.SetParent(model.transform);
        }
        SkinDef defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
        defaultSkin.name = "skinCommandoDefault";
        defaultSkin.rendererInfos = renderers.Select(renderer => new CharacterModel.RendererInfo { defaultMaterial = new Material { name = "matCommando" }, renderer = renderer }).ToArray();
        defaultSkin.meshReplacements = renderers.Select(renderer => new SkinDef.MeshReplacement { mesh = new Mesh { name = renderer.name }, renderer = renderer }).ToArray();
        foreach (var renderer in renderers)
        {
            renderer.bones = bones;
        }
        defaultSkin.Apply(model);
        model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
        return body;
    }
}
