/*
 * Three init-only data holders: a progress snapshot that formats itself for display, a result that
 * carries a KesimDuzenlemeBelgesi with before and after millimetre totals and counters, and a
 * settings object whose defaults turn the MesafeOnbellegi flag on and size the worker count to the
 * machine.
 */
namespace RenneRex.Core.CoverEngine;

public sealed class KesimOptimizasyonIlerlemesi
{
    public double Saniye { get; init; }
    public double Sinir { get; init; }
    public int GrupSayisi { get; init; }
    public long Deneme { get; init; }
    public double OnceMm { get; init; }
    public double SonraMm { get; init; }
    /// <summary>
    /// Whole seconds and millimetres shown as metres, e.g. Saniye 12.4, Sinir 30, SonraMm 12345
    /// gives "12/30 sn … 12.345 m"; Deneme uses culture group separators.
    /// </summary>
    public override string ToString() =>
        $"{Saniye:0}/{Sinir:0} sn · {GrupSayisi} grup · {Deneme:N0} aday · {SonraMm / 1000:0.###} m";
}

public sealed class KesimOptimizasyonSonucu
{
    /// <summary>
    /// The null! default means callers must set Belge in the initializer, or readers get null.
    /// </summary>
    public KesimDuzenlemeBelgesi Belge { get; init; } = null!;
    public double OnceMm { get; init; }
    public double SonraMm { get; init; }
    public double Saniye { get; init; }
    public long Deneme { get; init; }
    public int GrupSayisi { get; init; }
    public int DegisenGrup { get; init; }
    public int ErkenTamamlananGrup { get; init; }
    public int IsciSayisi { get; init; }
    public long HesaplananMesafe { get; init; }
    public long OnbellektenMesafe { get; init; }
}

public sealed class KesimOptimizasyonAyarlari
{
    public bool AkilliSonlandirma { get; init; }
    public bool MesafeOnbellegi { get; init; } = true;
    /// <summary>
    /// Defaults to the processor count, never below one.
    /// </summary>
    public int EnFazlaIsci { get; init; } = Math.Max(1, Environment.ProcessorCount);
    /// <summary>
    /// 67,108,864; the product fits in int before widening to long.
    /// </summary>
    public long MesafeBellekSiniri { get; init; } = 64 * 1024 * 1024;
}
