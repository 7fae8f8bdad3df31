/*
 * Pairs a native handle with its pixel bounds as an immutable, value-compared record.
 */
using System.Collections.Concurrent;
using System.Buffers;
 
 
namespace HowlApp.QrCapture;
 
internal readonly record struct ScreenQrMonitor(nint Handle, PixelRect Bounds);
