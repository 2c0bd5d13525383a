using System;
using System.Collections.Generic;
using System.IO;
using Vortice.Direct2D1;
using Vortice.WIC;
using PixelFormat = Vortice.WIC.PixelFormat;

namespace EvmeRen.Services.Speedrun.Compositor
{
    /// <summary>
    /// Cache path→ID2D1Bitmap decodificadas via Windows Imaging Component (PBGRA).
    /// Decodificação é o custo dominante do render de imagem/GIF — cachear desacopla do ritmo do encoder.
    /// Cada overlay recria a própria instância (não pode dispor a do vizinho).
    /// </summary>
    public sealed class CompositorImageCache : IDisposable
    {
        private readonly IWICImagingFactory _wic = new IWICImagingFactory();
        /// <summary>
        /// Paths compare case-insensitively, so "A.png" and "a.png" share one entry.
        /// </summary>
        private readonly Dictionary<string, ID2D1Bitmap?> _cache = new(StringComparer.OrdinalIgnoreCase);
        private bool _disposed;

        /// <summary>Decodifica/recupera. Falha não derruba o render — retorna null e cacheia o "falhou" pra não tentar de novo a cada frame.
        /// Nota: arquivo alterado no disco com mesmo path continua cacheado.</summary>
        public ID2D1Bitmap? Get(ID2D1DeviceContext dc, string path)
        {
            if (_disposed || dc == null || string.IsNullOrWhiteSpace(path)) return null;
            // A cached null also counts as a hit, so a failed or missing file is never retried.
            if (_cache.TryGetValue(path, out var hit)) return hit;
            try
            {
                // A missing file is cached as null; creating it later with the same path has no
                // effect.
                if (!File.Exists(path)) { _cache[path] = null; return null; }
                using var dec = _wic.CreateDecoderFromFileName(path, null, FileAccess.Read, DecodeOptions.CacheOnLoad);
                using var frame = dec.GetFrame(0);
                using var conv = _wic.CreateFormatConverter();
                // Converted to premultiplied BGRA, the format Direct2D expects for alpha bitmaps.
                conv.Initialize(frame, PixelFormat.Format32bppPBGRA);
                // The bitmap belongs to dc's device, so the cache is only valid with contexts on
                // that device.
                var bmp = dc.CreateBitmapFromWicBitmap(conv);
                _cache[path] = bmp;
                return bmp;
            }
            catch
            {
                _cache[path] = null;
                return null;
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var b in _cache.Values)
            {
                try { b?.Dispose(); } catch { }
            }
            _cache.Clear();
            try { _wic.Dispose(); } catch { }
        }
    }
}
