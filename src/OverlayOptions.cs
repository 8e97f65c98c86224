/*
 * Holds overlay appearance and layout settings, stored as one JSON file per mode under the app's
 * root folder. Load falls back to mode-specific defaults when the file is missing, unreadable,
 * malformed or holds JSON null. Save writes through a temporary file. TryColor and ColorOr turn
 * hex strings into WPF colors.
 */
using System; using System.IO; using System.Globalization; using System.Text.Json; using System.Windows.Media; using AlveRex.Core;
namespace AlveRex;
sealed class OverlayOptions
{
 public string Foreground{get;set;}="#FFFFFF";
 public string Background{get;set;}="#17102D";
 public double Opacity{get;set;}=100;
 public double BackgroundOpacity{get;set;}=80;
 public double Length{get;set;}=11;
 public double Gap{get;set;}=5;
 public double Thickness{get;set;}=2;
 public double Dot{get;set;}=3;
 public double Outline{get;set;}=1;
 public bool Left{get;set;}=true;
 public bool Right{get;set;}=true;
 public bool Top{get;set;}=true;
 public bool Bottom{get;set;}=true;
 public bool Cpu{get;set;}=true;
 public bool Gpu{get;set;}=true;
 public bool Ram{get;set;}=true;
 public bool Shadow{get;set;}=true;
 public double FontSize{get;set;}=15;
 public double Padding{get;set;}=12;
 public double Radius{get;set;}=10;
 public double RefreshSeconds{get;set;}=2;
 public string Font{get;set;}="Segoe UI";
 public bool Bold{get;set;}=true;
 static string PathFor(string mode)=>Path.Combine(AppPaths.Root,mode+"-overlay.json");
 public static OverlayOptions Load(string mode)
 {
  // Only a missing or failed file uses these; properties absent from a read file keep the class
  // initializers instead.
  var fallback=new OverlayOptions();if(mode=="crosshair"){fallback.Foreground="#61F5D4";fallback.Background="#0B0718";}else{fallback.X=18;fallback.Y=18;}
  try{return JsonSerializer.Deserialize<OverlayOptions>(File.ReadAllText(PathFor(mode)))??fallback;}catch(IOException){return fallback;}catch(UnauthorizedAccessException){return fallback;}catch(JsonException){return fallback;}
 }
 /// <summary>
 /// Writing the temp file first and then moving it over the target keeps the previous file whole if
 /// the write fails; errors are not caught here.
 /// </summary>
 public void Save(string mode){Directory.CreateDirectory(AppPaths.Root);var file=PathFor(mode);var temp=file+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(this));File.Move(temp,file,true);}
 /// <summary>
 /// Null or wrong lengths fail the length test; "#FF0000" gets alpha 255, while "#80FF0000" gives
 /// alpha 0x80 and red 0xFF.
 /// </summary>
 public static bool TryColor(string? value,out Color color){color=default;if(value?.Length is not(7 or 9)||value[0]!='#')return false;if(!uint.TryParse(value.AsSpan(1),NumberStyles.HexNumber,null,out var argb))return false;color=Color.FromArgb(value.Length==7?(byte)255:(byte)(argb>>24),(byte)(argb>>16),(byte)(argb>>8),(byte)argb);return true;}
 public static Color ColorOr(string? value,Color fallback){return TryColor(value,out var color)?color:fallback;}
 public double X{get;set;} public double Y{get;set;} public double Ring{get;set;} public double Rotation{get;set;} public bool Ping{get;set;} public int Target{get;set;} public int Anchor{get;set;} public int Preset{get;set;} public bool Vertical{get;set;}
}
