/*
 * Builds a box name from a GUID's first 24 hex digits, rejecting Guid.Empty.
 */
namespace CyreRa.Windows.Core;
public static class CloneIdentity{public static string BoxName(Guid id)=>id==Guid.Empty?throw new ProbeException("invalid_identity"):"WDProbe_"+id.ToString("N")[..24];}
