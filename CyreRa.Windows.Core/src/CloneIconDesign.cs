/*
 * Holds an icon badge design; Validate throws ProbeException with code invalid_icon_design when
 * any field is null, unknown or out of range.
 */
using System.Globalization;
using System.Text.RegularExpressions;
namespace CyreRa.Windows.Core;
/// <summary>
/// Text length counts text elements rather than chars, so an emoji made of a surrogate pair counts
/// once toward the five allowed.
/// </summary>
public sealed record CloneIconDesign(string BaseImagePath="",string Badge="none",string Text="",string Symbol="star",string Color="#F78A3B",double X=1,double Y=1,double Scale=1.5){public static readonly string[] Symbols={"star","heart","check","home","work","dot"};public static int TextLength(string text)=>new StringInfo(text).LengthInTextElements;public void Validate(){if(BaseImagePath is null||Text is null||Color is null||!new[]{"none","text","symbol"}.Contains(Badge)||!Symbols.Contains(Symbol)||!Regex.IsMatch(Color,"^#[0-9a-fA-F]{6}$")||!double.IsFinite(X)||!double.IsFinite(Y)||!double.IsFinite(Scale)||X<0||X>1||Y<0||Y>1||Scale<.65||Scale>2||TextLength(Text)>5||Text.Any(char.IsControl))throw new ProbeException("invalid_icon_design");}}
