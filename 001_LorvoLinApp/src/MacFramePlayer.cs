using LibVLCSharp.Shared;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace LorvoLin.App;

public sealed class MacFramePlayer : IDisposable
{
    private readonly MediaPlayer _player;
    private GCHandle _self;
    private byte[]? _buffer;
    private GCHandle _bufferPin;
    private int _w, _h, _stride;
    private long _frames;

    private readonly LockCb _lock;
    private readonly UnlockCb _unlock;
    private readonly DisplayCb _display;
    private readonly FormatCb _format;
    private readonly CleanupCb _cleanup;

    private readonly object _bufLock = new object();
    private readonly List<GCHandle> _retired = new List<GCHandle>();

    public event Action<IntPtr, int, int, int>? FrameReady;   // buffer,w,h,stride

    public MacFramePlayer(MediaPlayer player)
    {
        _player = player;
        _self = GCHandle.Alloc(this);
        // Los delegados se guardan en campos para que el GC no los libere mientras LibVLC aún los llama.
        _lock = OnLock;
        _unlock = OnUnlock;
        _display = OnDisplay;
        _format = OnFormat;
        _cleanup = _ => { };

        libvlc_video_set_callbacks(player.NativeReference,
            Marshal.GetFunctionPointerForDelegate(_lock),
            Marshal.GetFunctionPointerForDelegate(_unlock),
            Marshal.GetFunctionPointerForDelegate(_display),
            GCHandle.ToIntPtr(_self));
        libvlc_video_set_format_callbacks(player.NativeReference,
            Marshal.GetFunctionPointerForDelegate(_format),
            Marshal.GetFunctionPointerForDelegate(_cleanup));
    }

    public long Frames => Interlocked.Read(ref _frames);
    private long _locks;

    private uint OnFormat(ref IntPtr opaque, ref uint chroma,
                          ref uint width, ref uint height,
                          ref uint pitches, ref uint lines)
    {
        var newBuf = new byte[width * 4 * height];
        var newPin = GCHandle.Alloc(newBuf, GCHandleType.Pinned);
        lock (_bufLock)
        {
            // Solo el buffer que se reemplaza ahora puede seguir en un DISPLAY en curso; los
            // retirados en cambios de formato anteriores ya no los usa nadie y se liberan.
            foreach (var h in _retired) if (h.IsAllocated) h.Free();
            _retired.Clear();
            if (_bufferPin.IsAllocated) _retired.Add(_bufferPin);
            _buffer = newBuf;
            _bufferPin = newPin;
            _w = (int)width; _h = (int)height; _stride = _w * 4;
        }
        chroma = BitConverter.ToUInt32("RV32"u8.ToArray());
        pitches = (uint)(_w * 4);
        lines = height;
        Console.WriteLine($"[vmem] FORMATO {_w}x{_h} (RV32)");
        return 1;   // 1 buffer
    }

    private IntPtr OnLock(IntPtr opaque, ref IntPtr planes)
    {
        if (Interlocked.Increment(ref _locks) <= 2) Console.WriteLine("[vmem] LOCK");
        // Entregar la dirección del buffer vigente SOLO bajo el mismo lock que
        // se re-asigna al cambiar formato (antes leía _bufferPin sin lock y
        // podía recibir el buffer anterior ya liberado).
        lock (_bufLock)
        {
            if (!_bufferPin.IsAllocated) return IntPtr.Zero;
            planes = _bufferPin.AddrOfPinnedObject();
        }
        return IntPtr.Zero;
    }
    private void OnUnlock(IntPtr opaque, IntPtr picture, ref IntPtr planes) { }
    private void OnDisplay(IntPtr opaque, IntPtr picture)
    {
        // Buffer, tamaño y callback se toman bajo el MISMO lock: si un cambio
        // de formato corre entre DISPLAY y el render, el frame usa los valores
        // con que VLC lo pintó (antes leía _w/_h/_stride sin lock y podía
        // mezclar tamaño viejo con frame nuevo).
        IntPtr buf;
        int w, h, stride;
        lock (_bufLock)
        {
            if (!_bufferPin.IsAllocated) return;
            buf = _bufferPin.AddrOfPinnedObject();
            w = _w; h = _h; stride = _stride;
        }
        if (Interlocked.Increment(ref _frames) <= 2) Console.WriteLine("[vmem] DISPLAY frame 1");
        else if (_frames % 100 == 0) Console.WriteLine($"[vmem] frames={_frames}");
        FrameReady?.Invoke(buf, w, h, stride);
    }

    public void Dispose()
    {
        _player.Stop();
        lock (_bufLock)
        {
            if (_bufferPin.IsAllocated) _bufferPin.Free();
            foreach (var h in _retired) if (h.IsAllocated) h.Free();
            _retired.Clear();
        }
        if (_self.IsAllocated) _self.Free();
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr LockCb(IntPtr opaque, ref IntPtr planes);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UnlockCb(IntPtr opaque, IntPtr picture, ref IntPtr planes);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DisplayCb(IntPtr opaque, IntPtr picture);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint FormatCb(ref IntPtr opaque, ref uint chroma,
        ref uint width, ref uint height, ref uint pitches, ref uint lines);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CleanupCb(IntPtr opaque);

    [DllImport("libvlc")]
    private static extern void libvlc_video_set_callbacks(
        IntPtr player, IntPtr lockCb, IntPtr unlockCb, IntPtr displayCb, IntPtr opaque);
    [DllImport("libvlc")]
    private static extern void libvlc_video_set_format_callbacks(
        IntPtr player, IntPtr formatCb, IntPtr cleanupCb);
}
