/*
 * Manifest record with hash, fingerprint and version strings that default to empty;
 * NativeUpdateReview pairs a previous manifest with a candidate.
 */
namespace CyreRa.Windows.Core;
public sealed record ProbeManifest(int Schema,Guid Id,string Engine,string Source,string State){public string SourceSha256{get;init;}="";public string SourceFingerprint{get;init;}="";public string SourceVersion{get;init;}="";public string EngineVersion{get;init;}="";public string EngineFingerprint{get;init;}="";}
public sealed record NativeUpdateReview(ProbeManifest Previous,ProbeManifest Candidate);
