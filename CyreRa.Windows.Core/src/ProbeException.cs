/*
 * Exception whose message and Code hold the same short error code.
 */
namespace CyreRa.Windows.Core;
public sealed class ProbeException(string code):Exception(code){public string Code{get;}=code;}
