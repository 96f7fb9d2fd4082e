// Stand-in for the game: its item list with Hair2, characters that equip hair, item data, the stable hash.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items=new();
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i=>i.name.GetStableHashCode()==hash);

    public static void LoadVanillaPrefabs()
    {
        instance=new();
        var hair=new GameObject("Hair2");hair.AddComponent<ItemDrop>().m_itemData.m_shared.m_name="$customization_hair2";
        var attach=new GameObject("attach");attach.transform.SetParent(hair.transform,false);
        attach.AddComponent<MeshRenderer>().sharedMaterial=new Material("_MainTex","_SkinBumpMap");
        var data=attach.AddComponent<MagicaCloth2.MagicaCloth>().SerializeData;
        data.radius=new(0.02f);data.damping=new(0.05f);data.reductionSetting.simpleDistance=0.01f;
        instance.m_items.Add(hair);
    }
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData=new();
    public sealed class ItemData
    {
        public SharedData m_shared=new();
        public sealed class SharedData { public string m_name,m_description; public int m_toolTier; public List<HelmetHairSettings> m_helmetHairSettings; }
        public sealed class HelmetHairSettings { }
    }
}

public sealed class Player : MonoBehaviour { }

public sealed class PlayerClothWindShelter : MonoBehaviour
{
    // Nothing here is sheltered from wind, so the player is not kept.
    public void SetPlayer(Player player) { }
}

public sealed class VisEquipment : MonoBehaviour
{
    public MagicaCloth2.ColliderComponent[] m_clothColliders;
    GameObject m_hairItemInstance;
    int hairHash;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetHairEquipped(int hash)
    {
        if(hairHash==hash) return false;
        hairHash=hash;
        if(m_hairItemInstance) Object.DestroyImmediate(m_hairItemInstance);
        var attach=ObjectDB.instance.GetItemPrefab(hash)?.transform.Find("attach");
        m_hairItemInstance=attach?Object.Clone(attach.gameObject,transform):null;
        return true;
    }
}

/// <summary>
/// These numbers differ from Valheim's own GetStableHashCode, which uses another formula, so hashes
/// here match only each other.
/// </summary>
public static class StringExtensionMethods
{
    // FNV-1a: the same number for the same text in every run.
    public static int GetStableHashCode(this string text){unchecked{int hash=(int)2166136261;foreach(var c in text)hash=(hash^c)*16777619;return hash;}}
}
