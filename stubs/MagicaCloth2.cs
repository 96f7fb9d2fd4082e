// Stand-in for the MagicaCloth2 cloth physics package: it simulates nothing; BuildAndRun checks the settings and reports.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2;

public class MagicaCloth : MonoBehaviour
{
    bool initialized,built;
    readonly ClothSerializeData2 serializeData2=new();
    public ClothSerializeData SerializeData { get; }=new();
    public ClothProcess Process { get; }=new();
    public event Action<MagicaCloth,bool> OnBuildComplete;
    public ClothSerializeData2 GetSerializeData2() => serializeData2;
    public void Initialize() => initialized=true;
    // Nothing builds on its own here, so there is nothing to turn off.
    public void DisableAutoBuild() { }

    // False when not initialized or built already; else checks for one source mesh with one attribute a vertex.
    public bool BuildAndRun()
    {
        if(!initialized||built) return false;
        built=true;
        var renderers=SerializeData.sourceRenderers;var attributes=serializeData2.vertexAttributeList;
        var mesh=renderers.Count==1?renderers[0].GetComponent<MeshFilter>()?.sharedMesh:null;
        Process.Result=!mesh?new("SourceRendererError","no single source mesh"):
            attributes.Count!=1||attributes[0].Length!=mesh.vertices.Length?new("VertexAttributeError","attributes do not match the "+mesh.vertices.Length+" vertices"):new("Success","");
        // Here the build ends and OnBuildComplete fires before BuildAndRun returns, whereas
        // MagicaCloth2 builds in the background and raises the event later.
        OnBuildComplete?.Invoke(this,!Process.Result.IsError());
        return true;
    }
}

public sealed class ClothProcess { public enum ClothType { MeshCloth } public ResultCode Result { get; internal set; } }
public sealed record ResultCode(string Result,string information)
{
    public bool IsError() => Result!="Success";
    public string GetResultInformation() => information;
}

public sealed class ClothSerializeData
{
    public enum PaintMode { Manual }
    public ClothProcess.ClothType clothType;
    public List<Renderer> sourceRenderers=new();
    public PaintMode paintMode;
    public List<Texture2D> paintMaps=new();
    public ReductionSettings reductionSetting;
    public CurveSerializeData radius,damping;
    public AngleRestorationConstraint angleRestorationConstraint;
    public AngleLimitConstraint angleLimitConstraint;
    public MotionConstraint motionConstraint;
    public ColliderCollisionConstraint colliderCollisionConstraint;

    // Lists are copied, never shared with the source.
    public void Import(ClothSerializeData source,bool deepCopy)
    {
        foreach(var field in typeof(ClothSerializeData).GetFields()) field.SetValue(this,field.GetValue(source));
        sourceRenderers=new(sourceRenderers);paintMaps=new(paintMaps);colliderCollisionConstraint.colliderList=new(colliderCollisionConstraint.colliderList??[]);
    }
}

public sealed class ClothSerializeData2 { public List<VertexAttribute[]> vertexAttributeList=new(); }
public enum VertexAttribute { Fixed, Move }
public struct ReductionSettings { public float simpleDistance,shapeDistance; }
public struct AngleRestorationConstraint { public bool useAngleRestoration; public CurveSerializeData stiffness; }
public struct AngleLimitConstraint { public bool useAngleLimit; public CurveSerializeData limitAngle; }
public struct MotionConstraint { public bool useMaxDistance; public CurveSerializeData maxDistance; }
public struct ColliderCollisionConstraint { public enum Mode { Point } public Mode mode; public List<ColliderComponent> colliderList; }
public sealed record CurveSerializeData(float value,AnimationCurve curve=null);

public class ColliderComponent : MonoBehaviour { }
public sealed class MagicaCapsuleCollider : ColliderComponent
{
    public enum Direction { Y }
    public Direction direction;
    public bool alignedOnCenter;
    Vector3 size;
    public void SetSize(float startRadius,float endRadius,float length) => size=new(startRadius,endRadius,length);
    public Vector3 GetSize() => size;
}
