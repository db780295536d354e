/*
 * Stores launcher preferences as JSON. Load returns defaults when the file is missing, over 16
 * KiB, unreadable or malformed. Save normalizes, writes a uniquely named temporary file, then
 * swaps it into place.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace PriveDor {
[DataContract]
public sealed class LauncherSettings {
 [DataMember] public string Language="UA";
 [DataMember] public string WindowSize="standard";
 [DataMember] public bool ReducedMotion;
 [DataMember] public string ClientFolder="";
 [DataMember] public string FeedUrl="";
 /// <summary>
 /// Only Language and WindowSize are clamped; ClientFolder and FeedUrl pass through unchanged.
 /// </summary>
 public void Normalize(){ if(Language!="UA" && Language!="RU") Language="UA"; if(WindowSize!="compact" && WindowSize!="standard") WindowSize="standard"; }
 public static LauncherSettings Load(string path){ try{ if(!File.Exists(path)||new FileInfo(path).Length>16384) return new LauncherSettings();
  using(FileStream stream=File.OpenRead(path)){ var value=(LauncherSettings)new DataContractJsonSerializer(typeof(LauncherSettings)).ReadObject(stream); if(value==null) return new LauncherSettings(); value.Normalize(); return value; }
 }catch(IOException){return new LauncherSettings();}catch(SerializationException){return new LauncherSettings();}catch(UnauthorizedAccessException){return new LauncherSettings();} }
 public void Save(string path){
  Normalize(); string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{
   using(FileStream stream=File.Create(temporary)) new DataContractJsonSerializer(typeof(LauncherSettings)).WriteObject(stream,this);
   // File.Replace needs an existing destination, so a first save moves the temporary file instead;
   // the finally deletes the temporary file only if neither step consumed it.
   if(File.Exists(path)) File.Replace(temporary,path,null); else File.Move(temporary,path);
  }finally{ if(File.Exists(temporary))File.Delete(temporary); }
 }
}
}
