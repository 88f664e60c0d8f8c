using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
namespace BrilaLin.Tests {
public class InstallTests {
  static string Temp(){ var d=Path.Combine(Path.GetTempPath(),"brilalin-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

  [Fact] public async Task DownloadKeepsOnlyWhatMatchesTheHash(){
    var d=Temp(); var src=Path.Combine(d,"src.bin"); File.WriteAllText(src,"inhoud"); var hash=Install.Hash(src); var path=Path.Combine(d,"got.bin"); var seen=new List<string>();
    await Window.Download(new Uri(src).AbsoluteUri,path,hash,"Test",seen.Add);
    Assert.Equal(hash,Install.Hash(path)); Assert.Equal("Test wordt gedownload…",seen.Single());
    await Window.Download(new Uri(Path.Combine(d,"gone.bin")).AbsoluteUri,path,hash,"Test",seen.Add);
    var x=await Assert.ThrowsAsync<Exception>(()=>Window.Download(new Uri(src).AbsoluteUri,Path.Combine(d,"bad.bin"),new string('0',64),"Test",seen.Add));
    Assert.EndsWith("Probeer het opnieuw.",x.Message); Assert.False(File.Exists(Path.Combine(d,"bad.bin")));
  }
}
}
