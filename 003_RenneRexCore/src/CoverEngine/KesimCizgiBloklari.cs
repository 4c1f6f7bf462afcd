/*
 * Splits cut parts into groups by a key from KapakAnahtari and, inside one group, searches part
 * orders that shorten the moves from each part's exit to the next part's entry. Grupla builds the
 * groups, and Rotalar takes one group, keeps its best order for each first-and-last-part pair and
 * returns them as Rota objects. The doldu callback is polled throughout the search and cuts it
 * short.
 */
namespace RenneRex.Core.CoverEngine;

/// <summary>
/// Aynı kapak anahtarını paylaşan tek yollu parçaları gruplar ve grup içinde çıkıştan girişe mesafeye göre sıralama adayları üretir.
/// </summary>
internal static class KesimCizgiBloklari
{
    /// <summary>
    /// A single-path part whose YerlesimAnahtari is longer than KapakOneki plus its EsYolAnahtari,
    /// and ends with it, gets YerlesimAnahtari with that suffix cut off. Every other part gets
    /// GercekOrnekAnahtari plus its Id, which keeps it in a group of its own.
    /// </summary>
    internal static string KapakAnahtari(KesimParcasi parca) { if (parca.Yollar.Count==1 && !string.IsNullOrEmpty(parca.Yollar[0].EsYolAnahtari)) { var kapak=FizibSinyal.KapakOneki+parca.Yollar[0].EsYolAnahtari;if(parca.YerlesimAnahtari is{} anahtar&&anahtar.Length>kapak.Length&&anahtar.EndsWith(kapak,StringComparison.Ordinal))return anahtar[..^kapak.Length]; } return FizibSinyal.GercekOrnekAnahtari+parca.Id; }

    /* Grup yalnız tek yol, eşleşen kapak ve uygun başlangıç tercihiyle kurulur; birden fazla parçalı grup yoksa sonuç boştur. */
    internal static List<KesimParcasi>[]? Grupla(KesimParcasi[] parcalar)
    {
        // One unfit part leaves the whole set ungrouped.
        if(parcalar.Any(p=>p.Yollar.Count!=1||p.Yollar[0].BaslangicTercihi is not "first" and not "any_start"))
        {
            return null;
        }

        var gruplar=parcalar.GroupBy(KapakAnahtari,StringComparer.Ordinal).Select(g=>g.ToList()).ToArray();
        return gruplar.Any(g=>g.Count>1)?gruplar:null;
    }

    /* Küçük bloklarda tüm sıralar denenir; büyüklerde eksen taramaları, en yakın komşu tohumları ve yer değiştirme iyileştirmesi karşılaştırılır; süre dolunca arama durur. */
    internal static Rota[] Rotalar(IReadOnlyList<KesimParcasi> parcalar,Func<bool> doldu)
    {
        int n=parcalar.Count;
        var giris=parcalar.Select(p=>p.Yollar[0].Giris).ToArray();
        var cikis=parcalar.Select(p=>p.Yollar[0].Cikis).ToArray();
        // For up to 512 parts, n*n directed distances are cached. The value -1 marks an entry not
        // yet computed, since real distances are never negative.
        var mesafeler=n<=512?new double[n*n]:null;
        if(mesafeler is not null)
        {
            Array.Fill(mesafeler,-1);
        }

        double Mesafe(int a,int b)
        {
            int ix=a*n+b;
            if(mesafeler is not null&&mesafeler[ix]>=0)
            {
                return mesafeler[ix];
            }

            // The distance is directed, from the exit of a to the entry of b, so Mesafe(a,b) and
            // Mesafe(b,a) usually differ.
            double d=Math.Sqrt(cikis[a].UzaklikKaresi(giris[b]));
            if(mesafeler is not null)
            {
                mesafeler[ix]=d;
            }

            return d;
        }

        double Toplam(int[] sira)
        {
            double t=0;
            for(int i=1;i<n;i++)
            {
                t+=Mesafe(sira[i-1],sira[i]);
            }

            return t;
        }

        // Keeps the shortest order for each (first, last) pair. A new total must beat the kept one
        // by more than 1e-8, so ties keep the earlier order.
        var adaylar=new Dictionary<(int,int),(int[] Sira,double Mesafe)>();
        void Aday(int[] sira)
        {
            var toplam=Toplam(sira); var anahtar=(sira[0],sira[^1]);
            if(!adaylar.TryGetValue(anahtar,out var eski)||toplam<eski.Mesafe-1e-8)
            {
                // The array is cloned because Perm and the relocation loop keep changing the
                // arrays they pass in.
                adaylar[anahtar]=((int[])sira.Clone(),toplam);
            }
        }

        var temel=Enumerable.Range(0,n).ToArray();
        Aday(temel);
        if(n<=7)
        {
            // This tries at most 7! = 5040 orders.
            Perm(0);
        }
        else
        {
            var mx=Enumerable.Range(0,n).Select(i=>(giris[i].X+cikis[i].X)/2).ToArray();
            var my=Enumerable.Range(0,n).Select(i=>(giris[i].Y+cikis[i].Y)/2).ToArray();
            // Sweeps run over part midpoints along x, along y and along the diagonals x+y and x-y,
            // and each sweep is also tried reversed.
            var eksenler=new[]{mx,my,mx.Zip(my,(x,y)=>x+y).ToArray(),mx.Zip(my,(x,y)=>x-y).ToArray()};
            foreach(var eksen in eksenler)
            {
                var tarama=temel.OrderBy(i=>eksen[i]).ThenBy(i=>mx[i]).ThenBy(i=>my[i]).ToArray();
                Aday(tarama);Array.Reverse(tarama);Aday(tarama);
            }

            var tohumlar=new HashSet<int>{0,n-1};
            foreach(var eksen in new[]{mx,my})
            {
                tohumlar.Add(Array.IndexOf(eksen,eksen.Min()));
                tohumlar.Add(Array.IndexOf(eksen,eksen.Max()));
            }

            var tohumSiniri=Math.Min(n,16);
            for(int i=0;i<tohumSiniri;i++)
            {
                // Adds up to 16 evenly spread seeds. For n=100, integer division gives 0, 6, 13,
                // 19, ... 99.
                tohumlar.Add(i*(n-1)/Math.Max(1,tohumSiniri-1));
            }

            foreach(var tohum in tohumlar)
            {
                if(doldu())
                {
                    break;
                }

                var sira=new int[n];var kullanildi=new bool[n];sira[0]=tohum;kullanildi[tohum]=true;
                for(int i=1;i<n;i++)
                {
                    int enYakin=-1;double enKisa=double.PositiveInfinity;
                    for(int j=0;j<n;j++)
                    {
                        if(kullanildi[j])
                        {
                            continue;
                        }

                        var d=Mesafe(sira[i-1],j);
                        if(d<enKisa)
                        {
                            enKisa=d;
                            enYakin=j;
                        }
                    }

                    sira[i]=enYakin;kullanildi[enYakin]=true;
                }

                Aday(sira);
            }

            // Polishes the 16 shortest candidates in up to four rounds. Each round moves the
            // single part that saves the most, and the saving must be at least 1e-7.
            foreach(var aday in adaylar.Values.OrderBy(a=>a.Mesafe).Take(16).ToArray())
            {
                var sira=(int[])aday.Sira.Clone();
                for(int tur=0;tur<4&&!doldu();tur++)
                {
                    int bi=-1,bj=-1;var enIyiKazanc=1e-7;
                    // Positions 0 and n-1 are never moved or targeted, so the candidate's end pair
                    // stays fixed.
                    for(int i=1;i<n-1&&!doldu();i++)
                    {
                        for(int j=1;j<n-1;j++)
                        {
                            if(i==j)
                            {
                                continue;
                            }

                            int a=sira[i-1],b=sira[i],c=sira[i+1],d=i<j?sira[j]:sira[j-1],e=i<j?sira[j+1]:sira[j];
                            // This is the exact change in total when b leaves a,b,c and is put
                            // between d and e. For i<j the shift below moves sira[j] left, which
                            // is why d and e are sira[j] and sira[j+1] in that case.
                            var iyileşme=Mesafe(a,b)+Mesafe(b,c)+Mesafe(d,e)-Mesafe(a,c)-Mesafe(d,b)-Mesafe(b,e);
                            if(iyileşme>enIyiKazanc){enIyiKazanc=iyileşme;bi=i;bj=j;}
                        }
                    }

                    if(bi<0)
                    {
                        break;
                    }

                    var v=sira[bi];
                    if(bi<bj)
                    {
                        Array.Copy(sira,bi+1,sira,bi,bj-bi);
                    }
                    else
                    {
                        Array.Copy(sira,bj,sira,bj+1,bi-bj);
                    }

                    sira[bj]=v;
                }

                Aday(sira);
            }
        }

        // Small groups return every end pair found, and larger ones return only the 32 shortest.
        return adaylar.Values.OrderBy(a=>a.Mesafe)
            .Take(n<=7?int.MaxValue:32).Select(a=>new Rota
            {
                Parcalar=a.Sira.Select(i => parcalar[i]).ToArray(),IcMesafe=a.Mesafe
            })
            .ToArray();

        void Perm(int ilk)
        {
            if(doldu())
            {
                return;
            }

            if(ilk==n)
            {
                Aday(temel);
                return;
            }

            // Swap, recurse, then swap back, so temel is restored after each branch.
            for(int i=ilk;i<n&&!doldu();i++)
            {
                (temel[ilk],temel[i])=(temel[i],temel[ilk]);
                Perm(ilk+1);
                (temel[ilk],temel[i])=(temel[i],temel[ilk]);
            }
        }
    }

    /// <summary>
    /// IcMesafe sums only the moves between consecutive parts and leaves out any travel to Giris or
    /// from Cikis.
    /// </summary>
    internal sealed class Rota
    {
        public KesimParcasi[] Parcalar { get; init; }=null!;
        public double IcMesafe { get; init; }
        public KesimNoktasi Giris=>Parcalar[0].Yollar[0].Giris;
        public KesimNoktasi Cikis=>Parcalar[^1].Yollar[0].Cikis;
    }
}
