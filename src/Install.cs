/*
 * Prepare gets a local Minecraft setup ready under a root folder. It first fetches and unpacks
 * Prism Launcher and a Java 8 runtime, but only when their executables are missing. It then builds
 * a Prism instance folder and downloads a resource pack into it. Each file goes through the
 * caller's download delegate with an expected SHA-256 hash. Config files are written through
 * Atomic only when absent, and Extract unpacks archives while confining every entry to the target
 * folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace BrilaLin {
public static class Install {
  /// <summary>
  /// Lowercase 64-character hex SHA-256 digests, the same form Hash produces, handed to the
  /// download delegate as the expected value.
  /// </summary>
  public const string ResourceHash="a4a222ed234b907e2dcfc434618b2cf152e701ab5ad07b764aed19471a970a79";
  public const string JavaHash="82e2cdc6693737c5998445b31f69668fa0da77c7705121053f6508ac84961123";
  public const string PrismHash="05841d0b3bfc0a8212658457cc6035e1c29cd7ffae919464e874e384cbe8d062";
  public const string Host="downloads.example:19133";
  public static string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"HIVE Minecraft");
  /// <summary>
  /// BitConverter yields "A4-A2-…", so stripping dashes and lowercasing makes the result directly
  /// comparable with the hash constants.
  /// </summary>
  public static string Hash(string p){ using(var f=File.OpenRead(p)) using(var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
  /// <summary>
  /// The temp file sits beside the target with a GUID suffix, so Replace or Move stays on one
  /// volume and the target changes only after the full text is written; the encoding omits a
  /// byte-order mark.
  /// </summary>
  public static void Atomic(string p,string s){ Directory.CreateDirectory(Path.GetDirectoryName(p)); var t=p+"."+Guid.NewGuid().ToString("N")+".tmp"; File.WriteAllText(t,s,new UTF8Encoding(false)); if(File.Exists(p))File.Replace(t,p,null);else File.Move(t,p);}
  public static void Extract(string zip,string folder){
    // The trailing separator stops a sibling folder that shares the prefix, such as "Prism2"
    // beside "Prism", from passing the containment check below.
    Directory.CreateDirectory(folder); var fullRoot=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; using(var z=ZipFile.OpenRead(zip)){
      // Declared uncompressed sizes are summed before anything is written, so an archive over
      // 10000 entries or 500,000,000 bytes fails without leaving partial output.
      if(z.Entries.Count>10000 || z.Entries.Sum(e=>e.Length)>500000000L) throw new Exception("Het installatiearchief klopt niet.");
      // A colon or a ".." segment is rejected outright, then the resolved path must still lie
      // under fullRoot; an empty Name marks a directory entry such as "bin/", and existing files
      // are overwritten.
      foreach(var e in z.Entries){ if(e.FullName.Contains(":")||e.FullName.Split(new char[]{'/','\\'}).Contains("..")) throw new Exception("Ongeldig archiefpad."); var target=Path.GetFullPath(Path.Combine(folder,e.FullName)); if(!target.StartsWith(fullRoot,StringComparison.OrdinalIgnoreCase)) throw new Exception("Ongeldig archiefpad."); if(e.Name==""){Directory.CreateDirectory(target);continue;} Directory.CreateDirectory(Path.GetDirectoryName(target)); e.ExtractToFile(target,true);}
    }
  }
  /// <summary>
  /// Returns the PrismPlayerData folder; download receives URL, destination path, expected hash and
  /// a display label, in that order.
  /// </summary>
  public static async Task<string> Prepare(string root, Func<string,string,string,string,Task> download, Action<string> status){
    var cache=Path.Combine(root,"Cache","Hogwarts"); var runtime=Path.Combine(root,"Java8"); var prismDir=Path.Combine(root,"Prism"); var prism=Path.Combine(prismDir,"prismlauncher.exe"); var java=Path.Combine(runtime,"jdk8u504-b01-jre","bin","javaw.exe");
    Directory.CreateDirectory(cache);
    // Presence of the executable is the only test, so repeated runs skip an already unpacked
    // launcher.
    if(!File.Exists(prism)){
      var zip=Path.Combine(cache,"prism-11.1.1.zip");
      await download("https://github.com/PrismLauncher/PrismLauncher/releases/download/11.1.1/PrismLauncher-Windows-MinGW-w64-Portable-11.1.1.zip",zip,PrismHash,"Prism Launcher");
      status("Prism wordt klaargezet…");
      await Task.Run(()=>Extract(zip,prismDir));
    }
    if(!File.Exists(java)){
      var jzip=Path.Combine(cache,"java8-8u504.zip");
      await download("https://downloads.example/generated-apps/hive-minecraft/Hogwarts-Java8-8u504.zip",jzip,JavaHash,"Java voor Hogwarts (40 MB)");
      status("Java voor Hogwarts wordt klaargezet…");
      await Task.Run(()=>Extract(jzip,runtime));
    }
    // Checked again because an archive with a different layout would unpack without producing
    // these exact paths.
    if(!File.Exists(java)||!File.Exists(prism)) throw new Exception("Java of Prism ontbreekt na de installatie. Probeer het opnieuw.");
    var data=Path.Combine(root,"PrismPlayerData"); var inst=Path.Combine(data,"instances","BrilaLin"); var game=Path.Combine(inst,"minecraft"); var marker=Path.Combine(inst,".brilalin.json");
    // Never take over a player-owned directory. The marker only proves this launcher wrote the instance.
    if(Directory.Exists(inst)&&!File.Exists(marker)&&Directory.EnumerateFileSystemEntries(inst).Any()) throw new Exception("Er bestaat al een eigen Hogwarts-profiel. Dat blijft bewaard. Kies een nieuwe installatieplek.");
    // The "installing" marker is written before anything else, so a run that fails later still
    // lets the next run reuse this folder instead of refusing it.
    Directory.CreateDirectory(inst); if(!File.Exists(marker))Atomic(marker,"{\"schema\":1,\"version\":\"1.0.0\",\"state\":\"installing\"}");
    Directory.CreateDirectory(Path.Combine(game,"resourcepacks"));
    var pack=Path.Combine(game,"resourcepacks","Hogwarts-The-Floo-Network.zip");
    // Unlike the other files, the pack is passed to download on every run with no existence check
    // here.
    await download("https://downloads.example/generated-apps/hive-minecraft/Hogwarts-Resources-1.0.zip",pack,ResourceHash,"De originele Hogwarts-wereldbeelden en geluiden (203 MB)");
    // Written only when absent so later edits survive; JavaPath uses forward slashes.
    var cfg=Path.Combine(inst,"instance.cfg"); if(!File.Exists(cfg))Atomic(cfg,"[General]\nname=BrilaLin\nInstanceType=OneSix\nOverrideMemory=true\nMinMemAlloc=512\nMaxMemAlloc=3072\nOverrideJavaLocation=true\nJavaPath="+java.Replace('\\','/') +"\nJavaVersion=1.8.0_504\nJavaArchitecture=64\nOverrideConsole=true\nShowConsole=false\nShowConsoleOnError=true\nOverrideWindow=true\nLaunchMaximized=true\n");
    var pm=Path.Combine(inst,"mmc-pack.json"); if(!File.Exists(pm))Atomic(pm,"{\"formatVersion\":1,\"components\":[{\"uid\":\"net.minecraft\",\"version\":\"1.16.5\"}]}");
    // The pack entry "file/Hogwarts-The-Floo-Network.zip" must match the file name set in pack
    // above, or the game will not enable it.
    var opts=Path.Combine(game,"options.txt"); if(!File.Exists(opts))Atomic(opts,"version:2586\nlang:en_us\nrenderDistance:6\nmaxFps:60\nenableVsync:true\ngraphicsMode:0\nclouds:off\nparticles:1\nmipmapLevels:2\nguiScale:2\nbobView:false\nfov:0.0\nfovEffectScale:0.0\nresourcePacks:[\"vanilla\",\"file/Hogwarts-The-Floo-Network.zip\"]\nincompatibleResourcePacks:[]\n");
    // Rewritten last and unconditionally, replacing the "installing" state with the finished
    // record.
    Atomic(marker,"{\"schema\":1,\"version\":\"1.0.0\",\"minecraft\":\"1.16.5\",\"creator\":\"The Floo Network\",\"resourceSHA256\":\""+ResourceHash+"\"}");
    status("Hogwarts staat klaar. Meld je in Prism aan met je eigen Minecraft-account.");
    return data;
  }
}
}
