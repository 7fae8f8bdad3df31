using System.Collections.Concurrent;
using System.Buffers;
 
using HowlApp.Diagnostics;
 
namespace HowlApp.QrCapture;
 
internal readonly record struct ScreenQrMonitor(nint Handle, PixelRect Bounds);
