// Stand-in for the BepInEx mod loader: plug-in attributes, Info, a console Logger, and Config read from BepInEx/config/<GUID>.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;

namespace BepInEx
{
    public sealed class BepInPlugin(string GUID,string Name,string Version) : Attribute { public string GUID{get;}=GUID; public string Name{get;}=Name; }
    public sealed class BepInDependency(string DependencyGUID,string MinimumDependencyVersion) : Attribute { }
    public sealed record PluginInfo(string Location,BepInPlugin Metadata);

    public sealed class ManualLogSource(string source)
    {
        void Log(string level,object data) => Console.WriteLine("["+level+":"+source+"] "+data);
        public void LogInfo(object data) => Log("Info",data);
        public void LogError(object data) => Log("Error",data);
        public void LogDebug(object data) => Log("Debug",data);
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info => field??=new(GetType().Assembly.Location,GetType().GetCustomAttribute<BepInPlugin>());
        public ManualLogSource Logger => field??=new(Info.Metadata.Name);
        public ConfigFile Config => field??=new(Path.Combine("BepInEx","config",Info.Metadata.GUID+".cfg"));
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly Dictionary<string,string> values=new();
        public ConfigFile(string path)
        {
            var section="";
            foreach(var line in File.Exists(path)?File.ReadAllLines(path).Select(l=>l.Trim()):[])
                if(line.StartsWith('[')) section=line.Trim('[',']');
                else if(line.Split('=',2) is [var key,var value]) values[section+"."+key.Trim()]=value.Trim();
        }
        public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,string description) => Bind(section,key,defaultValue,new ConfigDescription(description));
        /// <summary>
        /// Each call here builds a new entry and never writes the file, unlike BepInEx, whose Bind
        /// returns the entry already bound for a repeated key and saves the file with its defaults.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,ConfigDescription configDescription)
        {
            object value=values.TryGetValue(section+"."+key,out var text)?Convert.ChangeType(text,typeof(T),CultureInfo.InvariantCulture):defaultValue;
            return new ConfigEntry<T>{Value=(T)(configDescription.range?.Clamp(value)??value)};
        }
    }

    public sealed class ConfigEntry<T> { public T Value; }
    public sealed class ConfigDescription(string description,AcceptableValueBase acceptableValues=null) { internal AcceptableValueBase range=acceptableValues; }
    public abstract class AcceptableValueBase { internal abstract object Clamp(object value); }
    public sealed class AcceptableValueRange<T>(T minValue,T maxValue) : AcceptableValueBase where T:IComparable
    {
        internal override object Clamp(object value) => minValue.CompareTo(value)>0?minValue:maxValue.CompareTo(value)<0?maxValue:value;
    }
}
