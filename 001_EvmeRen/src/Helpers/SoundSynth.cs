/*
 * Synthesizes short sound effects as floating-point mono samples and saves them as 16-bit PCM WAV
 * files. A caller allocates a buffer with New and mixes one or more generators into it. Each
 * generator adds to the samples already there, starting at its own offset, and drops whatever runs
 * past the buffer's end. WriteWav then scales the buffer to a fixed peak, fades both edges and
 * writes the header and samples. The noise-based generators use a seeded xorshift32 sequence, so
 * the same seed always produces the same waveform.
 */
using System.IO;
using System.Text;

namespace EvmeRen.Helpers;

/// <summary>
/// 共用 WAV 合成引擎：在記憶體中合成波形，再以 mono 44.1k 16-bit PCM 寫成 WAV 檔。
/// 每種音色只是「組合參數」（frequency、duration、衰減...）不同。
/// </summary>
public static class SoundSynth
{
    /// <summary>
    /// Used both to convert seconds to sample counts and in the WAV header, so pitch and timing
    /// stay consistent if it changes.
    /// </summary>
    public const int SampleRate = 44100;
    /// <summary>
    /// Peak level after normalization, leaving headroom below full scale.
    /// </summary>
    private const double TargetPeak = 0.68;

    // === DSP helpers ===

    private static int Samples(double seconds) => System.Math.Max(1, (int)(seconds * SampleRate));

    /// <summary>
    /// Length comes from Samples, which truncates and never returns less than 1. For example,
    /// New(0.25) gives 11025 samples and New(0) gives 1.
    /// </summary>
    public static double[] New(double seconds) => new double[Samples(seconds)];

    /// <summary>正弦波 + 指數衰減包絡（不含 attack）。</summary>
    public static void Sine(double[] buf, double freq, double amp, double startSec, double durSec, double tau)
    {
        // Start and length are converted separately through Samples. Because Samples never returns
        // below 1, a startSec of 0 places the first sample at index 1.
        int start = Samples(startSec), n = Samples(durSec);
        // Stopping at buf.Length truncates a note that overruns the buffer instead of throwing.
        for (int i = 0; i < n && start + i < buf.Length; i++)
        {
            // Time is measured from this note's own start, so the envelope is 1 at its first
            // sample wherever the note is placed.
            double t = i / (double)SampleRate;
            // tau is the decay time constant. With tau = 0.1, the level at 0.1 s is e^-1, about
            // 0.37.
            double env = System.Math.Exp(-t / tau);
            buf[start + i] += amp * env * System.Math.Sin(2 * System.Math.PI * freq * t);
        }
    }

    /// <summary>掃頻正弦（頻率由 f0 線性變化到 f1）。</summary>
    public static void Glide(double[] buf, double f0, double f1, double amp, double startSec, double durSec, double tau)
    {
        int start = Samples(startSec), n = Samples(durSec);
        // Phase is accumulated sample by sample from the current frequency, so the sweep stays
        // continuous. Computing sin(2π·f·t) with a changing f would warp the pitch curve.
        double phase = 0;
        for (int i = 0; i < n && start + i < buf.Length; i++)
        {
            double t = i / (double)SampleRate;
            // rt runs from 0 to 1 across the note. The n > 1 check avoids dividing by zero on a
            // one-sample note.
            double rt = n > 1 ? i / (double)(n - 1) : 0.0;
            double fNow = f0 + (f1 - f0) * rt;
            phase += 2 * System.Math.PI * fNow / SampleRate;
            double env = System.Math.Exp(-t / tau);
            buf[start + i] += amp * env * System.Math.Sin(phase);
        }
    }

    /// <summary>經一階低通濾波的白噪（xorshift32，保證 deterministic）。</summary>
    public static void Noise(double[] buf, double startSec, double durSec, double lpStart, double lpEnd, double amp, int seed)
    {
        int start = Samples(startSec), n = Samples(durSec);
        // An xorshift state of zero stays zero forever, so seed 0 is replaced by 1. A negative
        // seed keeps its bit pattern through the cast.
        uint s = seed == 0 ? 1 : (uint)seed;
        double lp = 0.0;
        for (int i = 0; i < n && start + i < buf.Length; i++)
        {
            // xorshift32
            s ^= s << 13; s ^= s >> 17; s ^= s << 5;
            // Takes the low 16 bits and maps them to [-1, 1): 0 becomes -1 and 65535 becomes about
            // 0.99997.
            double white = ((s & 0xFFFF) / 32768.0) - 1.0;
            double rt = n > 1 ? i / (double)(n - 1) : 0.0;
            // lpStart and lpEnd are smoothing coefficients rather than hertz, interpolated across
            // the note. Larger values let more high-frequency noise through.
            double fc = lpStart + (lpEnd - lpStart) * rt;
            // 一階 LPF
            double a = System.Math.Clamp(fc, 0.01, 0.999);
            // One-pole smoothing. With a = 0.5, each step moves lp halfway toward the new white
            // sample.
            lp += a * (white - lp);
            // A half-sine envelope: 0 at both ends and 1 at the midpoint, so the burst swells and
            // fades with no hard edge.
            double env = System.Math.Sin(System.Math.PI * rt);
            buf[start + i] += amp * env * lp;
        }
    }

    /// <summary>
    /// 按鈕／開關按下的「ㄎㄤ」聲：一段極短、快速衰減的正弦混雜訊。
    /// </summary>
    public static void DigitalClick(double[] buf, double startSec, double dur, double freq, double amp, int seed)
    {
        int start = Samples(startSec), n = Samples(dur);
        uint s = seed == 0 ? 1 : (uint)seed;
        double phase = 0.0;
        for (int i = 0; i < n && start + i < buf.Length; i++)
        {
            double t = i / (double)SampleRate;
            // Falls from 1 toward 0 over dur seconds. Because n is truncated, t stays just below
            // dur and the level never goes negative.
            double env = System.Math.Pow(1.0 - t / dur, 2); // 二次衰減，比線性更有「咔」的瞬態感
            phase += 2.0 * System.Math.PI * freq / SampleRate;
            double osc = System.Math.Sin(phase);
            s ^= s << 13; s ^= s >> 17; s ^= s << 5;
            // Only the low 8 bits are used, giving coarser noise in [-1, 1).
            double noise = ((s & 0xFF) / 128.0) - 1.0;
            buf[start + i] += amp * env * (0.7 * osc + 0.3 * noise);
        }
    }

    /// <summary>機械開關的「咔嗒」聲：雙正弦疊加 + 指數衰減。</summary>
    public static void MechanicalSwitch(double[] buf, double startSec, double dur, double baseFreq, double amp)
    {
        int start = Samples(startSec), n = Samples(dur);
        double phase = 0.0;
        // The time constant is fixed, so a longer dur only adds a quieter tail.
        double decay = 0.025; // 25 ms
        for (int i = 0; i < n && start + i < buf.Length; i++)
        {
            double t = i / (double)SampleRate;
            double env = System.Math.Exp(-t / decay);
            phase += 2.0 * System.Math.PI * baseFreq / SampleRate;
            // 雙音疊加：主音 + 1.1 倍頻的泛音
            double tone = System.Math.Sin(phase) * 0.6 + System.Math.Sin(phase * 1.1) * 0.4;
            buf[start + i] += amp * env * tone;
        }
    }

    /// <summary>玻璃敲擊聲：高頻泛音 + 快速衰減，模擬玻璃器皿碰撞。</summary>
    public static void GlassClink(double[] buf, double startSec, double dur, double amp)
    {
        int start = Samples(startSec), n = Samples(dur);
        double[] freqs = { 3200, 4800, 7200 };
        // The weights sum to 1, so before the envelope the mix stays within ±amp.
        double[] weights = { 0.5, 0.3, 0.2 };
        for (int i = 0; i < n && start + i < buf.Length; i++)
        {
            double t = i / (double)SampleRate;
            double env = System.Math.Exp(-t / 0.08);
            for (int j = 0; j < freqs.Length; j++)
            {
                double phase = 2 * System.Math.PI * freqs[j] * t;
                buf[start + i] += amp * weights[j] * env * System.Math.Sin(phase);
            }
        }
    }

    /// <summary>金屬片敲擊聲：中高頻 + 極快衰減。</summary>
    public static void MetalClick(double[] buf, double startSec, double dur, double amp)
    {
        int start = Samples(startSec), n = Samples(dur);
        double[] freqs = { 880, 1320, 2200, 3300 };
        // These weights also sum to 1.0.
        double[] weights = { 0.6, 0.25, 0.1, 0.05 };
        for (int i = 0; i < n && start + i < buf.Length; i++)
        {
            double t = i / (double)SampleRate;
            double env = System.Math.Exp(-t / 0.06);
            for (int j = 0; j < freqs.Length; j++)
            {
                double phase = 2 * System.Math.PI * freqs[j] * t;
                buf[start + i] += amp * weights[j] * env * System.Math.Sin(phase);
            }
        }
    }

    /// <summary>打字機按鍵音：低頻正弦 + 快速衰減的雜訊。</summary>
    public static void TypewriterKey(double[] buf, double startSec, double dur, double amp)
    {
        int start = Samples(startSec), n = Samples(dur);
        // The seed is fixed, so every call produces the same noise.
        uint s = 12345;
        for (int i = 0; i < n && start + i < buf.Length; i++)
        {
            double t = i / (double)SampleRate;
            double env = System.Math.Exp(-t / 0.035);
            double tone = System.Math.Sin(2 * System.Math.PI * 210 * t);
            s ^= s << 13; s ^= s >> 17; s ^= s << 5;
            // Uses bits 8 to 15 of the state, mapped to [-1, 1).
            double noise = (s >> 8 & 0xFF) / 128.0 - 1.0;
            // The noise decays faster (15 ms) than the tone (35 ms), leaving a short burst on top
            // of the thump.
            double noiseEnv = System.Math.Exp(-t / 0.015);
            buf[start + i] += amp * env * (tone * 0.5 + noise * noiseEnv * 0.5);
        }
    }

    /// <summary>木頭敲擊聲：低頻衝量 + 快速衰減。</summary>
    public static void WoodTap(double[] buf, double startSec, double dur, double amp)
    {
        int start = Samples(startSec), n = Samples(dur);
        for (int i = 0; i < n && start + i < buf.Length; i++)
        {
            double t = i / (double)SampleRate;
            double env = System.Math.Exp(-t / 0.08);
            double f1 = 380 * System.Math.PI * 2 * t;
            double f2 = 520 * System.Math.PI * 2 * t;
            buf[start + i] += amp * env * (0.6 * System.Math.Sin(f1) + 0.4 * System.Math.Sin(f2));
        }
    }

    /// <summary>彈簧回彈聲：快速頻率下降（彈跳效果）。</summary>
    public static void SpringBoing(double[] buf, double startSec, double dur, double amp)
    {
        int start = Samples(startSec), n = Samples(dur);
        double phase = 0.0;
        for (int i = 0; i < n && start + i < buf.Length; i++)
        {
            double t = i / (double)SampleRate;
            double env = System.Math.Exp(-t / 0.12);
            double f0 = 450, f1 = 180;
            // rt comes from seconds rather than sample index. With dur = 0.3, the frequency at
            // 0.15 s is 450 - 270 × 0.5 = 315 Hz.
            double rt = t / dur;
            double freq = f0 + (f1 - f0) * rt;
            phase += 2 * System.Math.PI * freq / SampleRate;
            buf[start + i] += amp * env * System.Math.Sin(phase);
        }
    }

    /// <summary>雷射槍射擊聲：高頻快速下掃。</summary>
    public static void LaserZap(double[] buf, double startSec, double dur, double amp)
    {
        int start = Samples(startSec), n = Samples(dur);
        double phase = 0.0;
        for (int i = 0; i < n && start + i < buf.Length; i++)
        {
            double t = i / (double)SampleRate;
            double env = System.Math.Pow(1.0 - t / dur, 1.5);
            double f0 = 2400, f1 = 600;
            double rt = t / dur;
            // Squaring rt keeps the pitch high at first and drops it faster later. At half
            // duration: 2400 - 1800 × 0.25 = 1950 Hz.
            double freq = f0 + (f1 - f0) * rt * rt;
            phase += 2 * System.Math.PI * freq / SampleRate;
            buf[start + i] += amp * env * System.Math.Sin(phase);
        }
    }

    /// <summary>相機快門聲：快速衰減的雜訊。</summary>
    public static void CameraShutter(double[] buf, double startSec, double dur, double amp, int seed)
    {
        int start = Samples(startSec), n = Samples(dur);
        uint s = seed == 0 ? 1 : (uint)seed;
        for (int i = 0; i < n && start + i < buf.Length; i++)
        {
            double t = i / (double)SampleRate;
            double env = System.Math.Pow(1.0 - t / dur, 2.5);
            s ^= s << 13; s ^= s >> 17; s ^= s << 5;
            // Takes 12 bits (bits 12 to 23) and divides by 2048 to land in [-1, 1).
            double noise = ((s >> 12 & 0xFFF) / 2048.0) - 1.0;
            buf[start + i] += amp * env * noise;
        }
    }

    /// <summary>卡片翻轉聲：快速頻率變化 + 短促衰減。</summary>
    public static void CardFlip(double[] buf, double startSec, double dur, double amp)
    {
        int start = Samples(startSec), n = Samples(dur);
        for (int i = 0; i < n && start + i < buf.Length; i++)
        {
            double t = i / (double)SampleRate;
            // 第一段：快速衰減
            double env1 = t < dur * 0.6 ? System.Math.Exp(-t / 0.04) * 0.4 : 0;
            // 第二個音：在中段突然出現 + 快速衰減
            double env2 = t > dur * 0.5 ? System.Math.Exp(-(t - dur * 0.5) / 0.025) * System.Math.Sin(2 * System.Math.PI * 1800 * t) * 0.6 : 0;
            // Adds two parts. Before 60% of dur, there is a decaying level scaled by 0.4. From 50%
            // onward, there is an 1800 Hz sine decaying with a 25 ms constant and scaled by 0.6.
            // The two overlap between 50% and 60%.
            buf[start + i] += amp * (env1 + env2);
        }
    }

    /// <summary>電磁鎖定聲：以奇次泛音近似的方波 + 極快衰減，模擬電磁鐵吸合或鎖定的電子音。</summary>
    public static void SolenoidClick(double[] buf, double startSec, double dur, double amp)
    {
        int start = Samples(startSec), n = Samples(dur);
        for (int i = 0; i < n && start + i < buf.Length; i++)
        {
            double t = i / (double)SampleRate;
            double env = System.Math.Exp(-t / 0.012);
            // 方波（有限頻率範圍）
            double squareWave = 0.0;
            // 手動方波生成：基音與 3 次泛音疊加模擬方波
            double baseFreq = 1100; // 較低頻，溫暖
            // h takes only the values 1 and 3, giving 1100 Hz plus 3300 Hz at one-third amplitude.
            for (int h = 1; h <= 3; h += 2)
            {
                double phase = 2 * System.Math.PI * (baseFreq * h) * t;
                squareWave += System.Math.Sin(phase) / h;
            }
            buf[start + i] += amp * env * (squareWave * 0.3);
        }
    }

    // === 收尾函式：把波形寫成 16-bit WAV ===

    private static void NormalizeAndFade(double[] buf)
    {
        double peak = 0.0;
        for (int i = 0; i < buf.Length; i++) peak = System.Math.Max(peak, System.Math.Abs(buf[i]));
        // A near-silent buffer is left untouched, with no scaling and no fade, which also avoids
        // dividing by a tiny peak.
        if (peak < 1e-9) return;
        // For example, a peak of 1.36 gives k = 0.5, so the loudest sample becomes 0.68.
        double k = TargetPeak / peak;
        // 4 ms is 176 samples. Buffers shorter than twice that are capped at half their length, so
        // a 100-sample buffer fades over 50 samples in and 50 out.
        int fade = System.Math.Min(Samples(0.004), buf.Length / 2); // 4 ms 淡入淡出避免爆音
        for (int i = 0; i < buf.Length; i++)
        {
            double f = 1.0;
            if (fade > 0)
            {
                if (i < fade) f = i / (double)fade;
                else if (i >= buf.Length - fade) f = (buf.Length - 1 - i) / (double)fade;
            }
            // Max guards the fade factor against going negative.
            buf[i] *= k * System.Math.Max(0.0, f);
        }
    }

    /// <summary>
    /// Normalizes and fades buf in place, so calling it twice on the same buffer applies both steps
    /// again.
    /// </summary>
    public static void WriteWav(string path, double[] buf)
    {
        NormalizeAndFade(buf);
        // FileMode.Create overwrites any existing file at path.
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var bw = new BinaryWriter(fs);
        int dataBytes = buf.Length * 2;
        bw.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size excludes the first 8 bytes: 4 for "WAVE", 24 for the fmt chunk and 8 for
        // the data header, plus the sample bytes.
        bw.Write(36 + dataBytes);
        bw.Write(Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(Encoding.ASCII.GetBytes("fmt "));
        bw.Write(16);          // fmt chunk size
        bw.Write((short)1);    // PCM
        bw.Write((short)1);    // mono
        bw.Write(SampleRate);
        // Byte rate is SampleRate × block align of 2, giving 88200.
        bw.Write(SampleRate * 2);
        bw.Write((short)2);    // block align
        bw.Write((short)16);   // bits per sample
        bw.Write(Encoding.ASCII.GetBytes("data"));
        bw.Write(dataBytes);
        for (int i = 0; i < buf.Length; i++)
        {
            // Clamping guards the 16-bit cast. After normalization samples stay within ±0.68, and
            // a value of -1.0 would map to -32767. BinaryWriter writes little-endian, which WAV
            // requires.
            double v = System.Math.Clamp(buf[i], -1.0, 1.0);
            bw.Write((short)System.Math.Round(v * 32767.0));
        }
    }
}
