/*
 * The write host's settings, read once when it is built: which signing keys are trusted, whether
 * host writes are armed and by what, the save-before-plan override, scope-consequence
 * announcements and armed scope faults. Only a build whose flavour is not "production" may trust a
 * keys file named in the environment; this one trusts the keys compiled into it.
 */
namespace DraraNex.Bridge.V2;

public sealed record CadV2HostSettings(
    CadV2TrustSet Trust,
    bool WriteEnabled,
    string WritesSource,
    string? SaveBeforePlanOverride,
    Func<string, string?> Environment,
    bool AnnounceConsequences,
    HashSet<string> ScopeFaults)
{
    public static bool DevBuild => BuildIdentity.Flavour != "production";

    public static CadV2HostSettings Resolve(Func<string, string?> environment, Func<string, string?> readKeysFile)
    {
        var writes = DevEnvironment.Read(CadV2Env.WritesVariable, environment);
        return new CadV2HostSettings(
            CadV2Trust.Resolve(DevBuild, environment, readKeysFile),
            CadV2Env.WritesEnabled(writes),
            writes is null ? $"{CadV2Env.WritesVariable} unset" : $"{CadV2Env.WritesVariable}={writes}",
            DevEnvironment.Read(CadV2Env.SaveBeforePlanVariable, environment),
            environment,
            CadV2Env.ScopeConsequencesAnnounced(DevEnvironment.Read(CadV2Env.ScopeConsequencesVariable, environment)),
            CadV2Env.ScopeFaults(DevEnvironment.Read(CadV2Env.ScopeFaultVariable, environment)));
    }
}
