using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using static Norvirex.Icons;
using static Norvirex.I18n;

namespace Norvirex;

/// <summary>年视图的状态：年份与状态。</summary>
public sealed record ExpYearView(int year, string state);
