/*
 * Estimates automatic levels and colour balance for a media item by having ffmpeg decode four
 * frames, downscaled to 160x90, as raw RGB. AnalyzeAsync adds up per-channel sums and a luma
 * histogram across those frames, then uses Quantile to find the 1% and 99% brightness points. The
 * source key ties the result to the file's path, size and write time. It is computed again at the
 * end to detect a file that changed during analysis.
 */
using System.Diagnostics; using System.Globalization; using System.IO; using Models=FreeVideoConverter.Models;
namespace FreeVideoConverter.Services;
public sealed class ProColorAnalysisService
{
 private readonly FfmpegLocator _locator;
 public ProColorAnalysisService(FfmpegLocator? locator=null)=>_locator=locator??new FfmpegLocator();

 /// <summary>
 /// Any change to the file's size or last write time produces a different key.
 /// </summary>
 public static string SourceKey(string path) { var info=new FileInfo(path); return $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}"; }

 public async Task<Models.ProColorAnalysis> AnalyzeAsync(Models.MediaItem item,CancellationToken token=default)
 {
  _locator.EnsureAvailable(); string sourceKey=SourceKey(item.FilePath);
  var histogram=new long[256]; double red=0,green=0,blue=0; long count=0;
  // Seeks to fractions of the duration less 0.1 s, so a 100 s video is sampled at 9.99, 34.965,
  // 59.94 and 84.915 s.
  foreach(double ratio in new[]{0.1,.35,.6,.85})
  {
   token.ThrowIfCancellationRequested();
   // Images are always read from the start, so every pass decodes the same picture.
   bool image=new[]{".png",".jpg",".jpeg",".bmp",".tiff",".tif",".webp"}.Contains(Path.GetExtension(item.FilePath),StringComparer.OrdinalIgnoreCase);
   var info=new ProcessStartInfo(_locator.FfmpegPath){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
   foreach(string argument in new[]{"-hide_banner","-loglevel","error","-ss",(image?0:Math.Max(0,item.Duration.TotalSeconds-.1)*ratio).ToString("0.###",CultureInfo.InvariantCulture),"-i",item.FilePath,"-frames:v","1","-vf","scale=160:90","-pix_fmt","rgb24","-f","rawvideo","pipe:1"}) info.ArgumentList.Add(argument);
   using var process=Process.Start(info)??throw new IOException("Could not start color analysis.");
   using var cancel=token.Register(()=>{try{process.Kill(true);}catch{}});
   // Standard error is read at the same time so that a full error pipe cannot stall ffmpeg while
   // standard output is being copied.
   var errorTask=process.StandardError.ReadToEndAsync(token);
   using var data=new MemoryStream(); await process.StandardOutput.BaseStream.CopyToAsync(data,token);
   await process.WaitForExitAsync(token); string error=await errorTask;
   if(process.ExitCode!=0) throw new InvalidOperationException("Color analysis failed: "+error);
   byte[] raw=data.ToArray();
   for(int i=0;i+2<raw.Length;i+=3)
   {
    red+=raw[i]; green+=raw[i+1]; blue+=raw[i+2]; count++;
    // Rec. 709 luma weights place each pixel in one of 256 brightness bins.
    histogram[Math.Clamp((int)Math.Round(.2126*raw[i]+.7152*raw[i+1]+.0722*raw[i+2]),0,255)]++;
   }
  }
  if(count==0) throw new InvalidOperationException("No video frames were available for automatic adjustments.");
  int low=Quantile(histogram,count*.01), high=Quantile(histogram,count*.99);
  // A spread narrower than 48 levels falls back to the full 0–255 range.
  if(high-low<48){low=0;high=255;}
  double average=(red+green+blue)/3.0;
  if(SourceKey(item.FilePath)!=sourceKey) throw new IOException("The source changed during color analysis. Try again.");
  // The black point is at most 0.18 and the white point at least 0.72. Each gain is the channel
  // average divided by that channel's sum, clamped to 0.7–1.4. For example, sums of 200, 100 and
  // 300 give an average of 200 and gains of 1.0, 1.4 (2.0 clamped) and 0.7 (0.667 clamped).
  return new Models.ProColorAnalysis(sourceKey,Math.Min(low/255.0,.18),Math.Max(high/255.0,.72),Math.Clamp(average/Math.Max(1,red),.7,1.4),Math.Clamp(average/Math.Max(1,green),.7,1.4),Math.Clamp(average/Math.Max(1,blue),.7,1.4));
 }
 /// <summary>
 /// Returns the first bin whose running total reaches the threshold, or 255 if none does.
 /// </summary>
 static int Quantile(long[] values,double threshold){long seen=0;for(int i=0;i<values.Length;i++){seen+=values[i];if(seen>=threshold)return i;}return 255;}
}
