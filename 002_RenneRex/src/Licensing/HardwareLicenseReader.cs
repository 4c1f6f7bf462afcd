/*
 * Derives a machine fingerprint from hardware values and turns it into license claims.
 * BuildLicense walks a fixed list of five sources, each naming a claim, a provider and a selector.
 * It asks QueryHardwareValue for the first usable value of each source and stores that value's
 * SHA-256 hex digest under the claim name, then scores the claims and throws unless enough are
 * present. QueryHardwareValue creates a COM object from a ProgID and drives it through dynamic
 * call sites, which are built once and kept in CallSiteCache, to run a query and read one property
 * per result, releasing every COM object it holds. GetMachineGuid separately turns a registry
 * string into a GUID-shaped hash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using RenneRex.Core;
using Resources;

namespace Licensing;

/// <summary>Resolves the local machine's hardware identifiers into hashed
/// license claims.</summary>
[System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
internal static class HardwareLicenseReader
{
    /// <summary>
    /// FinalReleaseComObject drops every runtime reference to the COM object at once; null and
    /// non-COM values are ignored, so callers can pass each slot whether or not it was filled.
    /// </summary>
    private static void ReleaseComObject(object? o)
    {
        if (o is not null && Marshal.IsComObject(o))
        {
            Marshal.FinalReleaseComObject(o);
        }
    }

    internal static LicenseHardware BuildLicense()
    {
        Dictionary<string, string> claims = new();
        // Each tuple pairs the claim name to store with the provider and selector passed to the
        // query; the second, third and fourth sources share one selector.
        foreach ((string Claim, string Provider, string Selector) source in new[]
        {
            (LazyStringTable.Ca(), LazyStringTable.CB(), LazyStringTable.Cb()),
            (LazyStringTable.CC(), LazyStringTable.Cc(), LazyStringTable.CD()),
            (LazyStringTable.Cd(), LazyStringTable.CE(), LazyStringTable.CD()),
            (LazyStringTable.Ce(), LazyStringTable.CF(), LazyStringTable.CD()),
            (LazyStringTable.Cf(), LazyStringTable.CG(), LazyStringTable.Cg()),
        })
        {
            string value = QueryHardwareValue(source.Provider, source.Selector);
            // A source that yields an empty value gets no claim, so it neither counts toward the
            // two-claim minimum nor adds weight.
            if (value.Length > 0)
            {
                // The claim holds the 64-character uppercase hex digest of the normalised value,
                // never the raw identifier; the same hardware read again gives the same digest.
                claims[source.Claim] =
                    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
            }
        }

        // Two independent signals, or one strong signal plus supporting
        // evidence, are required before a license may anchor to this machine.
        int strength = claims.Sum(entry => entry.Key switch
        {
            _ when entry.Key == LazyStringTable.Ca() => 40,
            _ when entry.Key == LazyStringTable.CC()
                || entry.Key == LazyStringTable.Cd() => 20,
            _ when entry.Key == LazyStringTable.Ce() => 15,
            _ => 5
        });
        // Precedence makes this: fewer than 2 claims, or weight under 60, or neither the first
        // source's claim nor both the second and third. First plus third gives 40+20=60 and
        // passes; second plus third gives 40 and fails; second through fifth give 20+20+15+5=60
        // and pass; first plus fifth gives 45 and fails.
        if (claims.Count < 2
            || strength < 60
            || !claims.ContainsKey(LazyStringTable.Ca())
                && !(claims.ContainsKey(LazyStringTable.Cd())
                    && claims.ContainsKey(LazyStringTable.CC())))
        {
            throw new PlanException(LazyStringTable.CH(), null);
        }

        return LicenseHardware.FromClaims(claims);
    }

    private static CSharpArgumentInfo Argument(CSharpArgumentInfoFlags flags) =>
        CSharpArgumentInfo.Create(flags, null);

    /// <summary>
    /// Returns the first result value that survives normalisation and filtering, or the fallback
    /// E() when the ProgID is not registered, nothing qualifies, or a caught exception type occurs;
    /// other exceptions reach the caller.
    /// </summary>
    private static string QueryHardwareValue(string provider, string selector)
    {
        object? instance = null;
        object? connection = null;
        object? results = null;
        try
        {
            Type? instanceType = Type.GetTypeFromProgID(LazyStringTable.Ch());
            if (instanceType is null)
            {
                return LazyStringTable.E();
            }

            instance = Activator.CreateInstance(instanceType);

            // Each dynamic call site is created on first use and reused by later calls; the two
            // string arguments here are flagged as compile-time constants.
            CallSiteCache.ExecuteSite ??= CallSite<Func<CallSite, object, string, string, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.None, LazyStringTable.CI(), null, typeof(HardwareLicenseReader),
                    new[]
                    {
                        Argument(CSharpArgumentInfoFlags.None),
                        Argument(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant),
                        Argument(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant)
                    }));
            // The object returned here is the connection that the query below runs against.
            connection = CallSiteCache.ExecuteSite.Target(
                CallSiteCache.ExecuteSite, instance!, LazyStringTable.Ci(), LazyStringTable.CJ());

            CallSiteCache.ExecQuerySite ??= CallSite<Func<CallSite, object, string, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.None, LazyStringTable.Cj(), null, typeof(HardwareLicenseReader),
                    new[]
                    {
                        Argument(CSharpArgumentInfoFlags.None),
                        Argument(CSharpArgumentInfoFlags.UseCompileTimeType)
                    }));
            // The query text is CK(), the selector, Ck() and the provider, concatenated in that
            // order.
            results = CallSiteCache.ExecQuerySite.Target(
                CallSiteCache.ExecQuerySite, connection,
                LazyStringTable.CK() + selector + LazyStringTable.Ck() + provider);

            // A result that cannot be cast to IEnumerable throws InvalidCastException, which the
            // catch below turns into the fallback.
            foreach (object? entry in (IEnumerable)results!)
            {
                object? item = null;
                object? property = null;
                try
                {
                    CallSiteCache.ItemPropertySite ??= CallSite<Func<CallSite, object, object>>.Create(
                        Binder.GetMember(CSharpBinderFlags.None, LazyStringTable.CL(), typeof(HardwareLicenseReader),
                            new[] { Argument(CSharpArgumentInfoFlags.None) }));
                    item = CallSiteCache.ItemPropertySite.Target(CallSiteCache.ItemPropertySite, entry!);

                    CallSiteCache.InvokeMethodSite ??= CallSite<Func<CallSite, object, string, object>>.Create(
                        Binder.InvokeMember(CSharpBinderFlags.None, LazyStringTable.Cl(), null, typeof(HardwareLicenseReader),
                            new[]
                            {
                                Argument(CSharpArgumentInfoFlags.None),
                                Argument(CSharpArgumentInfoFlags.UseCompileTimeType)
                            }));
                    // The selector is passed to the entry's member again here, so the property
                    // read matches the one the query selected.
                    property = CallSiteCache.InvokeMethodSite.Target(CallSiteCache.InvokeMethodSite, item, selector);

                    CallSiteCache.ToStringSite ??= CallSite<Func<CallSite, object, string>>.Create(
                        Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(HardwareLicenseReader)));
                    CallSiteCache.ConvertStaticSite ??= CallSite<Func<CallSite, Type, object, object>>.Create(
                        Binder.InvokeMember(CSharpBinderFlags.None, LazyStringTable.CM(), null, typeof(HardwareLicenseReader),
                            new[]
                            {
                                Argument(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType),
                                Argument(CSharpArgumentInfoFlags.None)
                            }));
                    CallSiteCache.ValuePropertySite ??= CallSite<Func<CallSite, object, object>>.Create(
                        Binder.GetMember(CSharpBinderFlags.None, LazyStringTable.Cm(), typeof(HardwareLicenseReader),
                            new[] { Argument(CSharpArgumentInfoFlags.None) }));

                    object value = CallSiteCache.ValuePropertySite.Target(CallSiteCache.ValuePropertySite, property);
                    // The property's value goes to the static Convert method named by CM(); a null
                    // result is replaced by the fallback before the string conversion.
                    object? converted = CallSiteCache.ConvertStaticSite.Target(
                        CallSiteCache.ConvertStaticSite, typeof(Convert), value);
                    string selected = CallSiteCache.ToStringSite.Target(
                        CallSiteCache.ToStringSite, converted ?? LazyStringTable.E());
                    // Trims, uppercases with the invariant culture and strips every inner
                    // whitespace character, so ' ab 12 cd ' becomes 'AB12CD'.
                    selected = new string((selected.Trim().ToUpperInvariant()
                        .Where(character => !char.IsWhiteSpace(character)).ToArray()));
                    // Values shorter than four characters, or equal to one of the six listed
                    // strings after normalisation, are skipped and the next entry is tried.
                    if (selected.Length >= 4 &&
                        !new[]
                        {
                            LazyStringTable.CN(), LazyStringTable.Cn(), LazyStringTable.CO(),
                            LazyStringTable.Co(), LazyStringTable.CP(), LazyStringTable.Cp()
                        }.Contains(selected))
                    {
                        return selected;
                    }
                }
                finally
                {
                    // Runs on every iteration, including the one that returns, releasing the
                    // per-entry objects innermost first.
                    ReleaseComObject(property);
                    ReleaseComObject(item);
                    ReleaseComObject(entry);
                }
            }
        }
        catch (Exception exception) when (exception is COMException
            or InvalidCastException or System.Reflection.TargetInvocationException
            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // A source that fails while being read contributes nothing.
            return LazyStringTable.E();
        }
        finally
        {
            // Releases in reverse order of creation; this also runs after the catch has returned
            // its fallback.
            ReleaseComObject(results);
            ReleaseComObject(connection);
            ReleaseComObject(instance);
        }
        return LazyStringTable.E();
    }

    /// <summary>
    /// Throws PlanException when the registry key or value is missing, or when the value is not a
    /// string.
    /// </summary>
    internal static string GetMachineGuid()
    {
        using RegistryKey? key =
            Registry.LocalMachine.OpenSubKey(LazyStringTable.CQ());
        string machineGuid = key?.GetValue(LazyStringTable.Cq()) as string
            ?? throw new PlanException(LazyStringTable.CH(), null);
        // A Guid takes exactly 16 bytes, so only the first half of the 32-byte digest is used. The
        // CR() prefix makes the result differ from a plain hash of the stored value. ToString
        // gives the 36-character hyphenated form.
        Guid unique = new(SHA256.HashData(Encoding.UTF8.GetBytes(LazyStringTable.CR() + machineGuid)).AsSpan(0, 16));
        return unique.ToString();
    }

    /// <summary>
    /// Holds each dynamic call site in a static field, so binding happens once per process rather
    /// than once per query.
    /// </summary>
    private static class CallSiteCache
    {
        public static CallSite<Func<CallSite, object, string, string, object>>? ExecuteSite;
        public static CallSite<Func<CallSite, object, string, object>>? ExecQuerySite;
        public static CallSite<Func<CallSite, object, object>>? ItemPropertySite;
        public static CallSite<Func<CallSite, object, string, object>>? InvokeMethodSite;
        public static CallSite<Func<CallSite, object, object>>? ValuePropertySite;
        public static CallSite<Func<CallSite, Type, object, object>>? ConvertStaticSite;
        public static CallSite<Func<CallSite, object, string>>? ToStringSite;
    }
}
