/*
 * The start: does the loader's and the game's part and no more. It loads the game's vanilla prefabs,
 * loads the plug-in as BepInEx does, raises the prefab event, makes a player character and equips
 * the new hairstyle, then prints its name and its parts.
 */
using System;
using CinematicFemaleHair;
using Jotunn.Managers;
using UnityEngine;

ObjectDB.LoadVanillaPrefabs();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
PrefabManager.RaiseVanillaPrefabsAvailable();
var character=new GameObject("Player");character.AddComponent<Player>();
var head=new GameObject("Head");head.transform.SetParent(character.transform,false);
var equipment=character.AddComponent<VisEquipment>();
equipment.m_clothColliders=new MagicaCloth2.ColliderComponent[]{head.AddComponent<MagicaCloth2.MagicaCapsuleCollider>()};
var hash=Plugin.HairName.GetStableHashCode();
var item=ObjectDB.instance.GetItemPrefab(hash);
if(!item){Console.WriteLine("No hairstyle was registered.");return;}
equipment.SetHairEquipped(hash);
var shared=item.GetComponent<ItemDrop>().m_itemData.m_shared;
Console.WriteLine(LocalizationManager.Instance.Translate(shared.m_name,"English")+": "+LocalizationManager.Instance.Translate(shared.m_description,"English"));
foreach(var part in character.GetComponentsInChildren<MeshFilter>(true)) Console.WriteLine("  "+part.name+": "+part.sharedMesh.vertices.Length+" vertices");
