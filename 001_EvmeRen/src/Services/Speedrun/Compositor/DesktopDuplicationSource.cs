using System;
using System.Numerics;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace EvmeRen.Services.Speedrun.Compositor
{
    /// <summary>
    /// Captura de tela coerente com o RPT (que usa GDI BitBlt): desktop COMPLETO do monitor
    /// do jogo, via DXGI Desktop Duplication. Recomeça a duplicação se o DWM invalidar o
    /// acesso (alt-tab de fullscreen exclusivo). Copia para uma textura Default dedicada.
    /// </summary>
    public sealed class DesktopDuplicationSource : IDisposable
    {
        /// <summary>
        /// HRESULTs from DXGI: WAIT_TIMEOUT means no new frame, ACCESS_LOST means the duplication
        /// must be recreated.
        /// </summary>
        private const int DXGI_ERROR_WAIT_TIMEOUT = unchecked((int)0x887A0027);
        private const int DXGI_ERROR_ACCESS_LOST = unchecked((int)0x887A0026);

        // Device/context são os da gravação — NÃO possuídos aqui (evita Dispose duplo).
        private ID3D11Device? _device;
        private ID3D11DeviceContext? _context;
        private IDXGIOutputDuplication? _dup;
        private ID3D11Texture2D? _staging; // Default/SHADER_RESOURCE, reusado enquanto o tamanho não muda
        private IntPtr _hmon;
        private int _w;
        private int _h;
        private bool _hasFrame;   // alguma vez copiou um frame novo
        private bool _needsRecreate;
        private bool _disposed;

        // Contador próprio do ritmo REAL da duplicação (frames copiados por segundo).
        // Independente do "FPS Saída" do footer, que reflete cadência de chamadas [Rec].
        private long _newFrames;
        private long _lastLogTicks;

        public bool IsRunning => _dup != null && !_disposed;
        /// <summary>Frames REALMENTE novos copiados para o staging na atualização mais
        /// recente (exposto para o relógio VFR pular o encode quando false).
        /// Importante: o staging é reusado, então após um tick sem novo frame conteúdo
        /// antigo continua lá; drenar isso duplicaria o mesmo quadro no vídeo.</summary>
        public bool LastFrameWasNew { get; private set; }
        /// <summary>Ritmo real observado da Desktop Duplication (frames/s reais), para o log [Comp].</summary>
        public int RecentFps { get; private set; }

        public bool TryStart(ID3D11Device device, ID3D11DeviceContext context, IntPtr hmon)
        {
            // Device and context are stored without a reference of their own; the caller must keep
            // them alive while this source runs.
            if (_disposed || device == null || context == null || hmon == IntPtr.Zero) return false;
            _device = device;
            _context = context;
            _hmon = hmon;
            return TryCreateDuplication();
        }

        private bool TryCreateDuplication()
        {
            try
            {
                using var dxgiDevice = _device!.QueryInterface<IDXGIDevice>();
                using var adapter = dxgiDevice.GetAdapter();
                IDXGIOutput1? output1 = null;
                for (uint i = 0; ; i++)
                {
                    var r = adapter.EnumOutputs(i, out var output);
                    // Enumeration ends at the first failing index; no match leaves output1 null
                    // and TryStart returns false.
                    if (r.Failure || output == null) break;
                    bool match = false;
                    try { match = output.Description.Monitor == _hmon; } catch { match = false; }
                    if (match)
                    {
                        try { output1 = output.QueryInterface<IDXGIOutput1>(); } catch { output1 = null; }
                        output.Dispose();
                        break;
                    }
                    output.Dispose();
                }

                if (output1 == null) return false;
                // The duplication is created on the recording device so acquired textures can be
                // copied on its context.
                try { _dup = output1.DuplicateOutput(_device); }
                finally { output1.Dispose(); }
                _needsRecreate = false;
                return _dup != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reaproveita o último frame capturado quando o desktop não mudou; se acesso foi perdido,
        /// recria a duplicação num próximo acquire. false = ainda sem nenhum frame capturado.
        /// </summary>
        public bool UseLatest(Action<ID3D11Texture2D, int, int> use)
        {
            if (_disposed || use == null || _device == null || _context == null) return false;
            // Reset at every call so that a tick without a new copy reports false even though the
            // staging is drawn.
            LastFrameWasNew = false;

            if (_needsRecreate)
            {
                DisposeDuplication();
                // Recreation is retried every call while it fails, since _needsRecreate stays true
                // until it succeeds.
                TryCreateDuplication();
            }

            if (_dup == null) return DrawStaging(use);

            try
            {
                // Timeout 0 means this never waits; with no new frame it falls back to the
                // previous staging content.
                var ar = _dup.AcquireNextFrame(0, out _, out IDXGIResource? resource);
                if (ar.Code == DXGI_ERROR_WAIT_TIMEOUT)
                    return DrawStaging(use);
                if (ar.Failure || resource == null)
                {
                    if (ar.Code == DXGI_ERROR_ACCESS_LOST) _needsRecreate = true;
                    resource?.Dispose();
                    return DrawStaging(use);
                }

                try
                {
                    using var acquiredTex = resource.QueryInterface<ID3D11Texture2D>();
                    EnsureStaging(acquiredTex);
                    if (_staging != null)
                    {
                        // Mesmo device (multithread habilitado no device da gravação):
                        // cópia pura GPU→GPU, sem trava CPU como GDI BitBlt.
                        _context.CopyResource(_staging, acquiredTex);
                        _hasFrame = true;
                        LastFrameWasNew = true;
                        // The rate is measured over windows of at least 500 ms; the first copy
                        // only sets the window start.
                        _newFrames++;
                        long now = Environment.TickCount64;
                        if (_lastLogTicks == 0)
                        {
                            _lastLogTicks = now;
                            _newFrames = 0;
                        }
                        else if (now - _lastLogTicks >= 500)
                        {
                            // Example: 30 frames in 500 ms gives 60 fps.
                            int instant = (int)(_newFrames * 1000 / Math.Max(1, now - _lastLogTicks));
                            // Smoothed as 60% old plus 40% new: old 60 and instant 30 give 48.
                            RecentFps = RecentFps <= 0
                                ? instant
                                : (int)Math.Round(RecentFps * 0.6 + instant * 0.4);
                            _newFrames = 0;
                            _lastLogTicks = now;
                        }
                    }
                }
                finally
                {
                    resource.Dispose();
                    // ReleaseFrame must follow each successful acquire, or the next
                    // AcquireNextFrame fails.
                    try { _dup.ReleaseFrame(); } catch { }
                }
            }
            catch
            {
                // Any exception is treated as lost access and recreates the duplication on the
                // next call.
                _needsRecreate = true;
            }

            return DrawStaging(use);
        }

        private bool DrawStaging(Action<ID3D11Texture2D, int, int> use)
        {
            // Before the first real copy there is nothing valid to draw, so the callback is not
            // invoked.
            if (_staging == null || !_hasFrame) return false;
            use(_staging, _w, _h);
            return true;
        }

        private void EnsureStaging(ID3D11Texture2D src)
        {
            var sd = src.Description;
            // The texture is recreated only when the size changes; a format change at the same
            // size keeps the old texture.
            if (_staging != null && _staging.Description.Width == sd.Width && _staging.Description.Height == sd.Height)
                return;
            _staging?.Dispose();
            _staging = _device!.CreateTexture2D(new Texture2DDescription
            {
                Width = sd.Width,
                Height = sd.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = sd.Format,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None,
            });
            _w = (int)sd.Width;
            _h = (int)sd.Height;
        }

        public void Stop() => DisposeDuplication();

        private void DisposeDuplication()
        {
            try { _dup?.Dispose(); } catch { }
            _dup = null;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            DisposeDuplication();
            try { _staging?.Dispose(); } catch { }
            _staging = null;
            // Only the references are dropped; the recording disposes the device and context.
            _device = null; // NÃO possui — gravação descarta
            _context = null;
        }
    }
}
