/*
 * Shared desktop layout sizes, font sizes used across pages, and enums naming button styles and
 * tri-state pick and code-check states.
 */
using Avalonia; using Avalonia.Controls; using Avalonia.Layout; using Avalonia.Input; using Avalonia.Media; using Avalonia.Media.Imaging; using Avalonia.Platform.Storage; using Avalonia.Controls.Shapes; using Avalonia.Threading; using System.Net; using System.Text.Json; namespace Norvirex;
public static class Desk { public const double side=224,bar=52,tabs=30,foot=24,capButton=46;
    /// <summary>
    /// Unlike the constants above, a mutable static setting.
    /// </summary>
    public static bool buttonsInTopBar=false; }
/// <summary>
/// MZapAddon uses FS.table, FS.body and FS.sub for its row text.
/// </summary>
public static class FS { public const double body=15.4,title=30.8,h2=16.5,hint=13.8,sub=14.3,table=14.9,th=13.8; }
public enum MBtnKind { blue, grey, link, danger, ghost }
public enum MPickState { off, some, on }
public enum MCodeState { idle, checking, good, bad }
