/*
 * Client-side BepInEx plugin that loads the hair mesh description from JSON, then registers a new
 * hairstyle item cloned from the native Hair2 once vanilla prefabs exist. Awake reads the
 * configuration and asset, defers Register to Jotunn's prefab event, and applies the Harmony
 * patches. Register takes the donor cloth and material from Hair2, builds a mesh per part with a
 * repacked normal map, and adds the item with its localization. A postfix on
 * VisEquipment.SetHairEquipped attaches HairSimulation whenever this hairstyle is equipped.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace CinematicFemaleHair
{
    [BepInPlugin(Guid, "Cytevia's Cinematic Female Hair", "1.0.4")]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.1")]
    [NetworkCompatibility(CompatibilityLevel.NoNeedForSync, VersionStrictness.None)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx plugin id and the Harmony instance id.
        /// </summary>
        public const string Guid = "dranevia.valheim.cinematichair";
        /// <summary>
        /// Used as the item name and, through its stable hash, to recognise the hairstyle in the
        /// equip patch.
        /// </summary>
        public const string HairName = "HairCinematicPonytail";
        internal static Plugin Instance;
        internal static HairAsset Asset;
        /// <summary>
        /// The native Hair2 cloth whose serialized settings HairSimulation imports for every part.
        /// </summary>
        internal static MagicaCloth2.MagicaCloth Donor;
        internal static ConfigEntry<bool> PhysicsEnabled;
        internal static ConfigEntry<float> MotionScale;
        internal static string ModDirectory;
        private Harmony harmony;
        private bool registered;

        private void Awake(){
            Instance=this;
            // A Null graphics device means a headless server, and returning here leaves the asset,
            // settings and patches all unset.
            if(SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null){Logger.LogInfo("Cytevia's Cinematic Female Hair is a client visual mod; skipping the dedicated server.");return;}
            ModDirectory=Path.GetDirectoryName(Info.Location);
            PhysicsEnabled=Config.Bind("Simulation","Enabled",true,"Use the game's MagicaCloth hair simulation.");
            MotionScale=Config.Bind("Simulation","MotionScale",1.0f,new ConfigDescription("Overall motion multiplier; 1 follows the authored reference.",new AcceptableValueRange<float>(0.1f,2f)));
            Asset=JsonConvert.DeserializeObject<HairAsset>(File.ReadAllText(Path.Combine(ModDirectory,"assets","Hair_Mesh.json")));
            // The asset must describe exactly eight parts.
            if(Asset==null||Asset.Parts==null||Asset.Parts.Length!=8) throw new InvalidDataException("Hair_Mesh.json is missing or invalid.");
            PrefabManager.OnVanillaPrefabsAvailable+=Register;
            harmony=new Harmony(Guid);harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Cytevia's Cinematic Female Hair ready.");
        }

        /// <summary>
        /// Runs on every vanilla-prefab event until one attempt succeeds. A failure is caught and
        /// leaves the handler subscribed, so the next event retries.
        /// </summary>
        private void Register(){
            if(registered) return;
            try{
                var hair=PrefabManager.Instance.GetPrefab("Hair2");
                if(!hair) throw new InvalidOperationException("Native Hair2 is not loaded.");
                Donor=hair.GetComponentInChildren<MagicaCloth2.MagicaCloth>(true);
                if(!Donor) throw new InvalidOperationException("Native MeshCloth donor missing.");
                // First throws when no renderer's material has _SkinBumpMap, and the catch below
                // logs that.
                var donorMaterial=hair.GetComponentsInChildren<Renderer>(true).Select(r=>r.sharedMaterial).First(m=>m&&m.HasProperty("_SkinBumpMap"));
                // The copy keeps the donor's shader and settings while the textures are swapped.
                var material=new Material(donorMaterial){name="CinematicFemaleHair_PlayerHair"};
                material.SetTexture("_MainTex",LoadTexture("Hair_Color.png",false));
                material.SetTexture("_SkinBumpMap",LoadPackedNormal());
                var item=new CustomItem(HairName,"Hair2");var prefab=item.ItemPrefab;
                if(!prefab) throw new InvalidOperationException("Could not clone customization item.");
                // The destroy is immediate, so the old attach is gone before a new child with the
                // same name is added.
                var oldAttach=prefab.transform.Find("attach");if(oldAttach)UnityEngine.Object.DestroyImmediate(oldAttach.gameObject);
                var attach=new GameObject("attach");attach.transform.SetParent(prefab.transform,false);
                foreach(var part in Asset.Parts){
                    // The child takes the part's name, which HairSimulation uses to find it.
                    var child=new GameObject(part.Name);child.transform.SetParent(attach.transform,false);
                    var filter=child.AddComponent<MeshFilter>();filter.sharedMesh=CreateMesh(part);
                    var renderer=child.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;
                    renderer.shadowCastingMode=ShadowCastingMode.On;renderer.receiveShadows=true;
                }
                var shared=item.ItemDrop.m_itemData.m_shared;
                // The $ keys resolve through the localization registered below.
                shared.m_name="$hair_cinematic_ponytail";shared.m_description="$hair_cinematic_ponytail_description";shared.m_toolTier=0;
                shared.m_helmetHairSettings=new List<ItemDrop.ItemData.HelmetHairSettings>();
                var localization=new CustomLocalization(Info.Metadata);
                localization.AddTranslation("English",new Dictionary<string,string>{{"hair_cinematic_ponytail","Half up Ponytail"},{"hair_cinematic_ponytail_description","Swept hair with loose strands and a short ponytail."}});
                LocalizationManager.Instance.AddLocalization(localization);
                if(!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Jotunn rejected the hairstyle.");
                registered=true;
                Logger.LogInfo("Registered Cytevia's Cinematic Female Hair.");
                PrefabManager.OnVanillaPrefabsAvailable-=Register;
            }catch(Exception exception){Logger.LogError("Hair registration failed: "+exception);}
        }

        /// <summary>
        /// Unpacks the flat JSON arrays: three floats per vertex and normal, and two per UV. For
        /// example, 9 vertex floats make 3 vertices. Tangents are computed after the UVs and
        /// normals are set, as the normal map needs them.
        /// </summary>
        private static Mesh CreateMesh(HairPart part){
            var mesh=new Mesh{name=part.Name,vertices=Vectors(part.Vertices),normals=Vectors(part.Normals)};
            var uv=new Vector2[part.Uv.Length/2];for(int i=0;i<uv.Length;i++)uv[i]=new Vector2(part.Uv[i*2],part.Uv[i*2+1]);
            mesh.uv=uv;mesh.triangles=part.Triangles;mesh.RecalculateTangents();mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Integer division drops any trailing values that do not form a full triple.
        /// </summary>
        private static Vector3[] Vectors(float[] values){var vectors=new Vector3[values.Length/3];for(int i=0;i<vectors.Length;i++)vectors[i]=new Vector3(values[i*3],values[i*3+1],values[i*3+2]);return vectors;}

        /// <summary>
        /// The 2x2 texture is only a placeholder until LoadImage resizes it. Apply keeps the pixels
        /// readable, which LoadPackedNormal relies on.
        /// </summary>
        private static Texture2D LoadTexture(string filename,bool linear){
            var texture=new Texture2D(2,2,TextureFormat.RGBA32,true,linear){name=filename,wrapMode=TextureWrapMode.Repeat,filterMode=FilterMode.Point,anisoLevel=1};
            if(!ImageConversion.LoadImage(texture,File.ReadAllBytes(Path.Combine(ModDirectory,"assets",filename)),false))throw new InvalidDataException(filename);
            // Only square 64 or 128 pixel images are accepted.
            if(texture.width!=texture.height||(texture.width!=64&&texture.width!=128))throw new InvalidDataException(filename+" must be 64x64 or 128x128.");
            texture.Apply(true,false);return texture;
        }

        private static Texture2D LoadPackedNormal(){
            // The supplied PNG is a normalized XYZ vector. This game draws with
            // the donor's alpha/green AG DXT5nm channels, so repack X as alpha.
            var texture=LoadTexture("Hair_Normal.png",true);var pixels=texture.GetPixels32();
            // Red moves to alpha, green and blue stay, and red is set to 255. For example,
            // (200,100,50,255) becomes (255,100,50,200).
            for(int i=0;i<pixels.Length;i++)pixels[i]=new Color32(255,pixels[i].g,pixels[i].b,pixels[i].r);
            texture.SetPixels32(pixels);texture.Apply(true,false);
            texture.name="CinematicHair_Normal_AG";return texture;
        }

        /// <summary>
        /// These helpers use Instance, so they work only after Awake has run.
        /// </summary>
        internal static void Debug(string message) { Instance.Logger.LogDebug(message); }
        internal static void LogInfo(string message) { Instance.Logger.LogInfo(message); }
        internal static void Error(string message) { Instance.Logger.LogError(message); }

        private void OnDestroy(){PrefabManager.OnVanillaPrefabsAvailable-=Register;harmony?.UnpatchAll(Guid);}

        [HarmonyPatch(typeof(VisEquipment),"SetHairEquipped")]
        private static class AttachPhysics
        {
            /// <summary>
            /// __0 is the hair hash passed to SetHairEquipped, and ___m_hairItemInstance is the
            /// private field that Harmony injects.
            /// </summary>
            private static void Postfix(VisEquipment __instance,int __0,bool __result,GameObject ___m_hairItemInstance)
            {
                if(!__result||__0!=HairName.GetStableHashCode()||!___m_hairItemInstance)return;
                // Stops a second setup when the same instance is reported as equipped again.
                if(___m_hairItemInstance.GetComponent<HairSimulation>())return;
                try{___m_hairItemInstance.AddComponent<HairSimulation>().Configure(__instance);}
                catch(Exception exception){Plugin.Instance.Logger.LogError("Custom hair simulation failed: "+exception);}
            }
        }
    }

    [Serializable] public sealed class HairAsset { public string Name; public HairPart[] Parts; public HairCollider[] Colliders; }
    [Serializable] public sealed class HairPart { public string Name; public float[] Vertices; public float[] Normals; public float[] Uv; public float[] FlexCurve; public int[] Triangles; public int[] Attributes; public float Length; public bool Simulated; }
    /// <summary>
    /// Center holds the capsule's x, y, z offset relative to the hair object, and Height is its
    /// length along Y.
    /// </summary>
    [Serializable] public sealed class HairCollider { public string Name; public float[] Center; public float Radius; public float Height; }
}
