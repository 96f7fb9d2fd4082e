/*
 * Checks the plug-in end to end. Each test starts with fresh vanilla prefabs and Console output
 * captured into log. It loads the plug-in through Load, optionally with config text, raises the
 * prefab event and equips the hairstyle on a new character with Equip. It then asserts on
 * ObjectDB, the log text and the cloth components built on the hair. Dispose unloads the plug-in,
 * restores Console, deletes the config file and writes back any asset that Replace changed. Tests
 * run one at a time because ObjectDB.instance, the plug-in's static settings and asset,
 * Console.Out and these files are shared by all of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CinematicFemaleHair;
using Jotunn.Managers;
using MagicaCloth2;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

// Joins the plug-in as the start does (the game's prefabs, the plug-in loaded as the loader does, the prefab event, a character equipping) and unloads it when a test ends.
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// Config is relative to the working directory and is built like the config path of the stub
    /// BaseUnityPlugin. Assets sits beside the test assembly and holds the files that Replace
    /// overwrites.
    /// </summary>
    static readonly string Config=Path.Combine("BepInEx","config",Plugin.Guid+".cfg"),Assets=Path.Combine(AppContext.BaseDirectory,"assets");
    /// <summary>
    /// The key under which the registered hairstyle is looked up in ObjectDB and equipped.
    /// </summary>
    static readonly int Hash=Plugin.HairName.GetStableHashCode();
    /// <summary>
    /// Receives everything the loggers print, since they write to Console.
    /// </summary>
    readonly StringWriter log=new();
    readonly TextWriter console=Console.Out;
    /// <summary>
    /// The bytes each asset had before its first Replace; TryAdd keeps that first copy, so
    /// replacing a file twice still restores the real one.
    /// </summary>
    readonly Dictionary<string,byte[]> originals=new();
    GameObject loader;

    /// <summary>
    /// The device type is reset to Vulkan because it is static and an earlier test may have left it
    /// at Null; LoadVanillaPrefabs gives a new ObjectDB.instance holding only Hair2.
    /// </summary>
    public PluginTests(){Console.SetOut(log);SystemInfo.graphicsDeviceType=GraphicsDeviceType.Vulkan;ObjectDB.LoadVanillaPrefabs();}

    public void Dispose()
    {
        // Deleting the config makes the next test bind the defaults again.
        Unload();Console.SetOut(console);if(File.Exists(Config))File.Delete(Config);
        foreach(var (name,bytes) in originals) File.WriteAllBytes(Path.Combine(Assets,name),bytes);
    }

    /// <summary>
    /// The text goes under a [Simulation] header, so "Enabled = false" is read as key
    /// Simulation.Enabled. With raise false the plug-in loads, but the prefab event is left to the
    /// test.
    /// </summary>
    void Load(string config=null,bool raise=true)
    {
        if(config!=null){Directory.CreateDirectory(Path.GetDirectoryName(Config));File.WriteAllText(Config,"[Simulation]\n"+config);}
        loader=new GameObject("BepInEx_Manager");loader.AddComponent<Plugin>();
        if(raise) PrefabManager.RaiseVanillaPrefabsAvailable();
    }

    /// <summary>
    /// The bool check skips a loader that was never made or is already destroyed, so Dispose after
    /// a test's own Unload does nothing more.
    /// </summary>
    void Unload(){if(loader)UnityEngine.Object.DestroyImmediate(loader);}

    void Replace(string name,byte[] bytes){var path=Path.Combine(Assets,name);originals.TryAdd(name,File.ReadAllBytes(path));File.WriteAllBytes(path,bytes);}

    /// <summary>
    /// The collider array holds a null entry on purpose; player false leaves out the Player
    /// component.
    /// </summary>
    static VisEquipment Character(bool player=true)
    {
        var character=new GameObject("Player");if(player)character.AddComponent<Player>();
        var equipment=character.AddComponent<VisEquipment>();
        equipment.m_clothColliders=[new GameObject("Head").AddComponent<MagicaCapsuleCollider>(),null];
        return equipment;
    }

    /// <summary>
    /// Asserts that the hash was new for this character, then returns the attach object cloned
    /// under it, or null when no registered item with that hash has an attach child.
    /// </summary>
    static GameObject Equip(int hash,bool player=true){var equipment=Character(player);Assert.True(equipment.SetHairEquipped(hash));return equipment.transform.Find("attach")?.gameObject;}

    /// <summary>
    /// Includes cloths on nested objects.
    /// </summary>
    static MagicaCloth[] Cloths(GameObject hair) => hair.GetComponentsInChildren<MagicaCloth>(true);

    [Fact]
    public void ClientStartBindsSettingsReadsAssetAndPatches()
    {
        // With no config file every setting keeps its default.
        Load();
        Assert.True(Plugin.PhysicsEnabled.Value);Assert.Equal(1f,Plugin.MotionScale.Value);Assert.Equal(8,Plugin.Asset.Parts.Length);
        Assert.Contains("Cytevia's Cinematic Female Hair ready.",log.ToString());
        Assert.NotNull(Equip(Hash).GetComponent<HairSimulation>());
        // Replace keeps the real asset in originals, and Dispose writes it back.
        Replace("Hair_Mesh.json","{\"Parts\":[{}]}"u8.ToArray());
        Assert.Equal("Hair_Mesh.json is missing or invalid.",Assert.Throws<InvalidDataException>(()=>Load()).Message);
    }

    [Fact]
    public void DedicatedServerSkipsAndEquipAttachesNothing()
    {
        // A Null device stands for a server without graphics; Equip gives null because no
        // hairstyle was registered, so the look-up finds no attach child.
        SystemInfo.graphicsDeviceType=GraphicsDeviceType.Null;Load();
        Assert.Contains("skipping the dedicated server",log.ToString());Assert.DoesNotContain("ready.",log.ToString());
        Assert.Null(Equip(Hash));
    }

    [Fact]
    public void RegisterClonesHair2WithPartsMaterialAndLocalization()
    {
        Load();
        // Hair2 is at index 0 because LoadVanillaPrefabs adds it before the plug-in's item is
        // appended.
        var item=ObjectDB.instance.GetItemPrefab(Hash);var hair2=ObjectDB.instance.m_items[0];
        Assert.Equal((Plugin.HairName,"Hair2"),(item.name,hair2.name));
        // Hair2 keeps its own name, so the new item's data is not shared with it.
        Assert.Equal("$customization_hair2",hair2.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        var shared=item.GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal("Half up Ponytail",LocalizationManager.Instance.Translate(shared.m_name,"English"));
        Assert.Equal("Swept hair with loose strands and a short ponytail.",LocalizationManager.Instance.Translate(shared.m_description,"English"));
        var filters=item.transform.Find("attach").gameObject.GetComponentsInChildren<MeshFilter>(true);
        // One mesh filter per asset part, in the asset's order and under its names.
        Assert.Equal(Plugin.Asset.Parts.Select(p=>p.Name),filters.Select(f=>f.name));
        var part=Plugin.Asset.Parts[5];var mesh=filters[5].sharedMesh;
        // Part 5 is checked in detail: the mesh's vectors, flattened to x,y,z or x,y, must equal
        // the asset's flat arrays.
        Assert.Equal(part.Vertices,mesh.vertices.SelectMany(v=>new[]{v.x,v.y,v.z}));Assert.Equal(part.Normals,mesh.normals.SelectMany(v=>new[]{v.x,v.y,v.z}));
        Assert.Equal(part.Uv,mesh.uv.SelectMany(v=>new[]{v.x,v.y}));Assert.Equal(part.Triangles,mesh.triangles);
        // Every renderer shares one material, a copy separate from Hair2's, whose colour map is 64
        // pixels wide.
        var material=Assert.Single(item.GetComponentsInChildren<Renderer>(true).Select(r=>r.sharedMaterial).Distinct());
        Assert.NotSame(hair2.GetComponentInChildren<Renderer>(true).sharedMaterial,material);Assert.Equal(64,material.GetTexture("_MainTex").width);
        // The flat normal (128,128,255,255) moves red into alpha and sets red to 255.
        Assert.Equal(new Color32(255,128,255,128),material.GetTexture("_SkinBumpMap").GetPixels32()[0]);
    }

    [Fact]
    public void RegisterRetriesAfterEachFailureAndThenStops()
    {
        // Emptying the item list removes Hair2, so the first registration fails and logs why.
        ObjectDB.instance.m_items.Clear();Load();
        Assert.Contains("Hair registration failed: System.InvalidOperationException: Native Hair2 is not loaded.",log.ToString());
        ObjectDB.LoadVanillaPrefabs();
        // A colour image of a size the plug-in rejects; after the next event no item is
        // registered.
        Replace("Hair_Color.png",Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAALUlEQVR42u3OOQEAAAgEIJ/+mTXGLQzsVM9eUgkICAgICAgICAgICAgICKQDD0cTFD1LJmq+AAAAAElFTkSuQmCC"));
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Assert.Contains("Hair_Color.png must be 64x64 or 128x128.",log.ToString());Assert.Null(ObjectDB.instance.GetItemPrefab(Hash));
        // Written back directly; originals still holds it for Dispose.
        File.WriteAllBytes(Path.Combine(Assets,"Hair_Color.png"),originals["Hair_Color.png"]);
        // The first event registers the item and the second adds nothing: two items and only one
        // Registered line.
        PrefabManager.RaiseVanillaPrefabsAvailable();PrefabManager.RaiseVanillaPrefabsAvailable();
        Assert.Equal(2,ObjectDB.instance.m_items.Count);Assert.Single(log.ToString().Split('\n'),l=>l.Contains("Registered"));
    }

    [Fact]
    public void EquipAttachesCollidersAndOneClothPerSimulatedPart()
    {
        Load();
        // The first asset collider is placed under the hair as CH_Collision_ plus its name, at its
        // centre, with radius, radius and height as its size.
        var hair=Equip(Hash);var source=Plugin.Asset.Colliders[0];
        var head=(MagicaCapsuleCollider)hair.transform.Find("CH_Collision_"+source.Name).GetComponent<ColliderComponent>();
        Assert.Equal(new Vector3(source.Center[0],source.Center[1],source.Center[2]),head.transform.localPosition);
        Assert.Equal(new Vector3(source.Radius,source.Radius,source.Height),head.GetSize());
        var simulated=Plugin.Asset.Parts.Where(p=>p.Simulated).ToArray();var cloths=Cloths(hair);
        // One cloth per simulated part, named after it.
        Assert.Equal(simulated.Select(p=>p.Name+"_Cloth"),cloths.Select(c=>c.name));
        var data=cloths[1].SerializeData;
        // The asset's three colliders and the character's own; its null entry is left out.
        Assert.Equal(4,data.colliderCollisionConstraint.colliderList.Count);Assert.Contains(head,data.colliderCollisionConstraint.colliderList);
        // The second cloth gets a single attribute array: its first two vertices are fixed and the
        // last two move.
        Assert.Equal([VertexAttribute.Fixed,VertexAttribute.Fixed,VertexAttribute.Move,VertexAttribute.Move],cloths[1].GetSerializeData2().vertexAttributeList.Single());
        // Stiffness falls from 0.38 at the root to 0.045 at the tip, and the midpoint key is their
        // mean, (0.38+0.045)/2 = 0.2125, compared after rounding to four places.
        Assert.Equal([new(0,0.38f),new(0.5f,0.2125f),new(1,0.045f)],data.angleRestorationConstraint.stiffness.curve.keys.Select(k=>new Keyframe(k.time,MathF.Round(k.value,4))));
        // Limit angles rise from 2 to 48, with their mean 25 at the midpoint.
        Assert.Equal([2f,25f,48f],data.angleLimitConstraint.limitAngle.curve.keys.Select(k=>k.value));
        // With MotionScale 1 the greatest travel is 0.55 of the part's length.
        Assert.Equal(simulated[1].Length*0.55f,data.motionConstraint.maxDistance.value);
        // The donor keeps its own settings.
        Assert.Equal((0.0035f,0f),(data.radius.value,data.reductionSetting.simpleDistance));
        // Plugin.Donor still reads the 0.02 radius and 0.01 distance that LoadVanillaPrefabs gave
        // Hair2's cloth.
        Assert.Equal((0.02f,0.01f),(Plugin.Donor.SerializeData.radius.value,Plugin.Donor.SerializeData.reductionSetting.simpleDistance));
        // One wind shelter per simulated part on a player; a character without Player gets none.
        Assert.Equal(simulated.Length,hair.GetComponentsInChildren<PlayerClothWindShelter>(true).Length);
        Assert.Contains("Hair physics ready: "+simulated.Length+" regions.",log.ToString());
        Assert.Empty(Equip(Hash,player:false).GetComponentsInChildren<PlayerClothWindShelter>(true));
    }

    [Fact]
    public void EquipSkipsOtherHairRepeatedReportsAndFailedBuilds()
    {
        Load();
        // Hair2's hash gives Hair2's attach object, which the plug-in leaves without a
        // HairSimulation.
        Assert.Null(Equip("Hair2".GetStableHashCode()).GetComponent<HairSimulation>());
        var equipment=Character();equipment.SetHairEquipped(Hash);var hair=equipment.transform.Find("attach").gameObject;
        // The game reports the same instance as equipped again.
        typeof(Plugin).GetNestedType("AttachPhysics",System.Reflection.BindingFlags.NonPublic).GetMethod("Postfix",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static).Invoke(null,[equipment,Hash,true,hair]);
        // The repeated report adds nothing: there is still one simulation and there are still four
        // cloths.
        Assert.Single(hair.GetComponentsInChildren<HairSimulation>(true));Assert.Equal(4,Cloths(hair).Length);
        // Two attributes cannot match that part's vertex count, so the build of that part fails.
        var part=Plugin.Asset.Parts.First(p=>p.Simulated);part.Attributes=[0,1];
        // The log is cleared so that the earlier ready line cannot satisfy the checks below.
        log.GetStringBuilder().Clear();Equip(Hash);
        Assert.Contains("Hair physics build failed for "+part.Name+": VertexAttributeError",log.ToString());Assert.DoesNotContain("Hair physics ready",log.ToString());
    }

    [Fact]
    public void SettingsDisablePhysicsAndScaleMotion()
    {
        Load("Enabled = false");
        var hair=Equip(Hash);
        // With physics off, the hair still gets its HairSimulation but no cloths.
        Assert.NotNull(hair.GetComponent<HairSimulation>());Assert.Empty(Cloths(hair));Assert.DoesNotContain("Hair physics ready",log.ToString());
        // 0.5 is used as it is, but 5 comes out as 2, so maxDistance becomes Length*0.55*2.
        foreach(var (scale,expected) in new[]{("0.5",0.5f),("5",2f)}){
            // Each pass unloads, reloads the prefabs and loads again, so the item is registered
            // anew under the new setting.
            Unload();ObjectDB.LoadVanillaPrefabs();Load("MotionScale = "+scale);
            Assert.Equal(Plugin.Asset.Parts.First(p=>p.Simulated).Length*0.55f*expected,Cloths(Equip(Hash))[0].SerializeData.motionConstraint.maxDistance.value);
        }
    }

    [Fact]
    public void UnloadRemovesPatchesAndPrefabHandler()
    {
        Load();Unload();
        // The item is still registered, but after unloading, equipping no longer adds a
        // HairSimulation.
        Assert.Null(Equip(Hash).GetComponent<HairSimulation>());
        // A plug-in unloaded before the event must not register when the event comes later.
        ObjectDB.LoadVanillaPrefabs();Load(raise:false);Unload();PrefabManager.RaiseVanillaPrefabsAvailable();
        Assert.Null(ObjectDB.instance.GetItemPrefab(Hash));
    }
}
