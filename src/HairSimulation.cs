/*
 * Gives the custom hairstyle its cloth physics when it is put on a character. Configure builds one
 * shared list of colliders from the character's own cloth colliders plus capsules described in the
 * hair asset. It then creates a separate MagicaCloth MeshCloth for each simulated part, copying
 * the native donor's settings and overriding them with per-part values shaped by MakeCurve. All of
 * this is skipped when physics is disabled in the settings, and each build reports its result
 * asynchronously through OnBuildComplete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CinematicFemaleHair
{
    public sealed class HairSimulation : MonoBehaviour
    {
        public void Configure(VisEquipment equipment)
        {
            var colliders = new List<MagicaCloth2.ColliderComponent>();
            // The Where filter uses Unity's object truth test, so null or destroyed colliders are
            // left out.
            if (equipment.m_clothColliders != null) colliders.AddRange(equipment.m_clothColliders.Where(c => c));
            foreach (var source in Plugin.Asset.Colliders)
            {
                var child=new GameObject("CH_Collision_"+source.Name);
                child.transform.SetParent(transform,false);
                // Center is read as x, y, z, so it needs at least three values.
                child.transform.localPosition=new Vector3(source.Center[0],source.Center[1],source.Center[2]);
                var collider=child.AddComponent<MagicaCloth2.MagicaCapsuleCollider>();
                collider.direction=MagicaCloth2.MagicaCapsuleCollider.Direction.Y;
                collider.alignedOnCenter=true;
                // The same radius at both ends makes an upright capsule of the asset's height.
                collider.SetSize(source.Radius,source.Radius,source.Height);
                colliders.Add(collider);
            }
            // Player can be null, and then the wind shelter is not attached.
            var player=equipment.GetComponent<Player>();
            // This counts only the parts that will actually get a cloth, so it is zero when
            // physics is off.
            int completed=0,expected=Plugin.Asset.Parts.Count(p=>p.Simulated && Plugin.PhysicsEnabled.Value);
            foreach(var part in Plugin.Asset.Parts)
            {
                var source=transform.Find(part.Name).GetComponent<MeshRenderer>();
                if(!part.Simulated || !Plugin.PhysicsEnabled.Value) continue;
                var clothObject=new GameObject(part.Name+"_Cloth");
                clothObject.transform.SetParent(transform,false);
                var cloth=clothObject.AddComponent<MagicaCloth2.MagicaCloth>();
                // The donor's whole serialized setup is imported first, so the lines below
                // override only the fields they set.
                var data=cloth.SerializeData;data.Import(Plugin.Donor.SerializeData,false);
                data.clothType=MagicaCloth2.ClothProcess.ClothType.MeshCloth;
                data.sourceRenderers.Clear();data.sourceRenderers.Add(source);
                data.paintMode=MagicaCloth2.ClothSerializeData.PaintMode.Manual;data.paintMaps.Clear();
                // An attribute of 0 pins the vertex (Fixed), and any other value lets it move. For
                // example, [0,0,3] becomes Fixed, Fixed, Move.
                var attributes=part.Attributes.Select(a=>a==0?MagicaCloth2.VertexAttribute.Fixed:MagicaCloth2.VertexAttribute.Move).ToArray();
                var data2=cloth.GetSerializeData2();data2.vertexAttributeList.Clear();data2.vertexAttributeList.Add(attributes);
                data.reductionSetting.simpleDistance=0f;data.reductionSetting.shapeDistance=0f;
                data.radius=new MagicaCloth2.CurveSerializeData(0.0035f);
                data.damping=new MagicaCloth2.CurveSerializeData(0.14f);
                data.angleRestorationConstraint.useAngleRestoration=true;
                // Stiffness eases from 0.38 at the root (s=0) to 0.045 at the tip (s=1). For
                // example, s=0.5 gives 0.2125.
                data.angleRestorationConstraint.stiffness=new MagicaCloth2.CurveSerializeData(1f,MakeCurve(part,s=>Mathf.Lerp(0.38f,0.045f,s)));
                data.angleLimitConstraint.useAngleLimit=true;
                // The angle limit widens from 2 to 48 degrees along the flex curve. For example,
                // s=0.5 gives 25.
                data.angleLimitConstraint.limitAngle=new MagicaCloth2.CurveSerializeData(1f,MakeCurve(part,s=>Mathf.Lerp(2f,48f,s)));
                data.motionConstraint.useMaxDistance=true;
                // The base distance is Length × 0.55 × MotionScale. For example, a Length of 0.2
                // at scale 1 gives 0.11, shaped by the flex value s.
                data.motionConstraint.maxDistance=new MagicaCloth2.CurveSerializeData(part.Length*0.55f*Plugin.MotionScale.Value,MakeCurve(part,s=>s));
                data.colliderCollisionConstraint.mode=MagicaCloth2.ColliderCollisionConstraint.Mode.Point;
                data.colliderCollisionConstraint.colliderList=colliders;
                // Auto build is disabled so the cloth builds only through the explicit BuildAndRun
                // call below, after all settings are in place.
                cloth.Initialize();cloth.DisableAutoBuild();
                if(player) clothObject.AddComponent<PlayerClothWindShelter>().SetPlayer(player);
                // completed rises only on a successful build, so the ready message appears only
                // when every expected region succeeds.
                cloth.OnBuildComplete+=(component,success)=>{var result=component.Process.Result;if(!success&&result.IsError())Plugin.Error("Hair physics build failed for "+part.Name+": "+result.Result+" "+result.GetResultInformation());if(success&&++completed==expected)Plugin.LogInfo("Hair physics ready: "+completed+" regions.");};
                // The exception propagates to the caller in the SetHairEquipped postfix, which
                // logs it.
                if(!cloth.BuildAndRun()) throw new InvalidOperationException("Build did not start: "+part.Name);
            }
            Plugin.Debug("Attached Cytevia's Cinematic Female Hair.");
        }

        /// <summary>
        /// Spreads the FlexCurve samples evenly over time 0..1 and maps each one through convert.
        /// For example, five samples land at 0, 0.25, 0.5, 0.75 and 1.
        /// </summary>
        static AnimationCurve MakeCurve(HairPart part, Func<float,float> convert)
        {
            var keys=new Keyframe[part.FlexCurve.Length];
            for(int i=0;i<keys.Length;i++) keys[i]=new Keyframe((float)i/(keys.Length-1),convert(part.FlexCurve[i]));
            return new AnimationCurve(keys);
        }
    }
}
