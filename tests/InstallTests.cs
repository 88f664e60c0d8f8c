/*
 * Tests the installer against fake downloads and throwaway archives, with no network or shared
 * state. Each test builds its own temporary root, and Fake stands in for the download step by
 * writing a Prism zip, a Java zip or a plain file depending on the URL. Download is checked
 * against hashes, Prepare for layout, config, marker and rerun behaviour, and Extract for nested
 * entries, escaping paths and oversized archives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
namespace BrilaLin.Tests {
public class InstallTests {
  /// <summary>
  /// A fresh GUID-named folder per call keeps tests from sharing files.
  /// </summary>
  static string Temp(){ var d=Path.Combine(Path.GetTempPath(),"brilalin-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
  static string Zip(string path,params string[] names){ using(var z=ZipFile.Open(path,ZipArchiveMode.Create)) foreach(var n in names){ var e=z.CreateEntry(n); if(!n.EndsWith("/")) using(var w=new StreamWriter(e.Open())) w.Write(n); } return path; }
  /// <summary>
  /// javaEntry sets where the fake Java archive puts its executable, so one test can hide javaw.exe
  /// from Prepare.
  /// </summary>
  static Func<string,string,string,string,Task> Fake(string javaEntry)=>(url,path,hash,label)=>{
    if(url.Contains("PrismLauncher")) Zip(path,"prismlauncher.exe"); else if(url.Contains("Java8")) Zip(path,javaEntry); else File.WriteAllText(path,"pack");
    return Task.CompletedTask; };

  [Fact] public async Task DownloadKeepsOnlyWhatMatchesTheHash(){
    var d=Temp(); var src=Path.Combine(d,"src.bin"); File.WriteAllText(src,"inhoud"); var hash=Install.Hash(src); var path=Path.Combine(d,"got.bin"); var seen=new List<string>();
    await Window.Download(new Uri(src).AbsoluteUri,path,hash,"Test",seen.Add);
    Assert.Equal(hash,Install.Hash(path)); Assert.Equal("Test wordt gedownload…",seen.Single());
    // The source is missing, yet no error is expected, because the target already holds a file
    // with the expected hash.
    await Window.Download(new Uri(Path.Combine(d,"gone.bin")).AbsoluteUri,path,hash,"Test",seen.Add);
    // A hash that src cannot match must throw and leave no file behind.
    var x=await Assert.ThrowsAsync<Exception>(()=>Window.Download(new Uri(src).AbsoluteUri,Path.Combine(d,"bad.bin"),new string('0',64),"Test",seen.Add));
    Assert.EndsWith("Probeer het opnieuw.",x.Message); Assert.False(File.Exists(Path.Combine(d,"bad.bin")));
  }

  [Fact] public async Task PrepareInstallsAndKeepsThePlayersChanges(){
    var root=Temp(); var seen=new List<string>();
    var data=await Install.Prepare(root,Fake("jdk8u504-b01-jre/bin/javaw.exe"),seen.Add);
    var inst=Path.Combine(data,"instances","BrilaLin"); var opts=Path.Combine(inst,"minecraft","options.txt");
    Assert.Equal(Path.Combine(root,"PrismPlayerData"),data);
    Assert.Contains("JavaPath="+Path.Combine(root,"Java8","jdk8u504-b01-jre","bin","javaw.exe").Replace('\\','/')+"\n",File.ReadAllText(Path.Combine(inst,"instance.cfg")));
    Assert.True(File.Exists(Path.Combine(inst,"mmc-pack.json"))&&File.Exists(opts)&&File.Exists(Path.Combine(inst,"minecraft","resourcepacks","Hogwarts-The-Floo-Network.zip")));
    var marker=File.ReadAllText(Path.Combine(inst,".brilalin.json")); Assert.Contains("\"resourceSHA256\":\""+Install.ResourceHash,marker); Assert.DoesNotContain("installing",marker);
    Assert.StartsWith("Hogwarts staat klaar.",seen.Last());
    // A rerun whose Java archive lacks javaw.exe must still succeed and leave the player's
    // options.txt untouched.
    File.WriteAllText(opts,"fov:1.0\n"); await Install.Prepare(root,Fake("none"),seen.Add);
    Assert.Equal("fov:1.0\n",File.ReadAllText(opts));
  }

  [Fact] public async Task PrepareRefusesAForeignProfileAndAMissingJava(){
    // A player file sits in an instance folder that has no marker, so the installer should treat
    // the folder as someone else's.
    var root=Temp(); var own=Path.Combine(root,"PrismPlayerData","instances","BrilaLin","eigen.txt"); Directory.CreateDirectory(Path.GetDirectoryName(own)); File.WriteAllText(own,"van mij");
    await Assert.ThrowsAsync<Exception>(()=>Install.Prepare(root,Fake("jdk8u504-b01-jre/bin/javaw.exe"),s=>{}));
    // The refusal must leave that folder holding only the player's file.
    Assert.Equal(new[]{own},Directory.GetFileSystemEntries(Path.GetDirectoryName(own)));
    var x=await Assert.ThrowsAsync<Exception>(()=>Install.Prepare(Temp(),Fake("jdk8u504-b01-jre/bin/java"),s=>{}));
    Assert.StartsWith("Java of Prism ontbreekt",x.Message);
  }

  [Fact] public void ExtractUnpacksNestedEntriesAndRefusesEscapesAndBombs(){
    var d=Temp(); var into=Path.Combine(d,"Prism"); var many=Path.Combine(d,"many");
    Install.Extract(Zip(Path.Combine(d,"ok.zip"),"leeg/","a/b/c.txt"),into);
    Assert.True(Directory.Exists(Path.Combine(into,"leeg"))); Assert.Equal("a/b/c.txt",File.ReadAllText(Path.Combine(into,"a","b","c.txt")));
    // One entry climbs out with "..", the other is absolute on the temp drive.
    foreach(var bad in new[]{"../Prism2/x.txt",Path.Combine(Path.GetPathRoot(d),"abs.txt").Replace('\\','/')})
      Assert.Equal("Ongeldig archiefpad.",Assert.Throws<Exception>(()=>Install.Extract(Zip(Path.Combine(d,Guid.NewGuid()+".zip"),bad),into)).Message);
    // 10001 entries must be refused before anything is written.
    Assert.Throws<Exception>(()=>Install.Extract(Zip(Path.Combine(d,"many.zip"),Enumerable.Range(0,10001).Select(i=>i+".txt").ToArray()),many));
    Assert.Empty(Directory.GetFileSystemEntries(many));
  }
}
}
