using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace BrilaLin {
public class Window : Form {
  readonly Label line=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter};
  Window(){ Text="BrilaLin"; ClientSize=new Size(560,120); Controls.Add(line); Shown+=async(s,e)=>await Run(); }
  void Status(string s){ line.Text=s; }
  async Task Run(){
    try{ var data=await Install.Prepare(Install.Root,(u,p,h,l)=>Download(u,p,h,l,Status),Status); Process.Start(Path.Combine(Install.Root,"Prism","prismlauncher.exe"),"--dir \""+data+"\""); }
    catch(Exception x){ Status(x.Message); }
  }
  /// <summary>
  /// Cache/ keeps finished downloads, so a file that already matches the hash is not fetched again.
  /// What arrives with another hash is removed, never left for Prepare to unpack.
  /// </summary>
  public static async Task Download(string url,string path,string hash,string label,Action<string> status){
    status(label+" wordt gedownload…");
    if(File.Exists(path)&&await Task.Run(()=>Install.Hash(path))==hash) return;
    using(var w=new WebClient()) await w.DownloadFileTaskAsync(new Uri(url),path);
    if(await Task.Run(()=>Install.Hash(path))!=hash){ File.Delete(path); throw new Exception("De download van "+label+" is beschadigd. Probeer het opnieuw."); }
  }
  [STAThread] static void Main(){ Application.EnableVisualStyles(); Application.Run(new Window()); }
}
}
