using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Norvirex;

/// <summary>
/// Six boxes for a mailed code, 8 apart, one digit each. One text box, unseen, lies over them and
/// takes the typing and the paste; the boxes only show what it holds. Enter hands the code in.
/// </summary>
public sealed class MCodeBoxes : Panel
{
    readonly TextBox input;
    readonly Grid row = new() { ColumnDefinitions = new("*,8,*,8,*,8,*,8,*,8,*"), Height = 54 };
    readonly Border[] boxes = new Border[6];
    readonly TextBlock[] digits = new TextBlock[6];
    MCodeState state = MCodeState.idle;
    string last = "";

    /// Raised when the person changes the digits; setting Code stays quiet.
    public event Action<string>? changed;

    public MCodeBoxes(string label, Action done)
    {
        // Digits read left to right in every language.
        FlowDirection = FlowDirection.LeftToRight;
        for (var i = 0; i < 6; i++)
        {
            digits[i] = Ui.TV("", 22, 600, W.c.ink1, 1, TextAlignment.Center);
            digits[i].VerticalAlignment = VerticalAlignment.Center;
            boxes[i] = new Border { CornerRadius = new CornerRadius(10), Background = Brushes.Transparent, Child = digits[i] };
            Grid.SetColumn(boxes[i], i * 2);
            row.Children.Add(boxes[i]);
        }
        input = new TextBox
        {
            Height = 54, MinHeight = 0, Opacity = 0, Foreground = Brushes.Transparent,
            CaretBrush = Brushes.Transparent, SelectionBrush = Brushes.Transparent,
        };
        MField.Plain(input);
        AutomationProperties.SetName(input, I18n.t(label));
        input.TextChanged += (_, _) =>
        {
            // Anything but digits is dropped, so a pasted "123 456" arrives as 123456.
            var t = input.Text ?? "";
            var only = new string(t.Where(char.IsAsciiDigit).Take(6).ToArray());
            if (only != t) { input.Text = only; input.CaretIndex = only.Length; return; }
            draw();
            if (only == last) return;
            last = only;
            changed?.Invoke(only);
        };
        input.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            done();
        };
        input.GotFocus += (_, _) => draw();
        input.LostFocus += (_, _) => draw();
        Children.Add(row);
        Children.Add(input);
        draw();
    }

    public string Code
    {
        get => input.Text ?? "";
        set
        {
            last = new string(value.Where(char.IsAsciiDigit).Take(6).ToArray());
            input.Text = last;
            input.CaretIndex = last.Length;
            draw();
        }
    }

    public MCodeState State
    {
        get => state;
        set { state = value; draw(); }
    }

    public void FocusBoxes() => Dispatcher.UIThread.Post(() =>
    {
        input.Focus();
        input.CaretIndex = Code.Length;
    });

    // A right or wrong code colours every box; otherwise the box the next digit goes into is
    // ringed while the boxes have the focus.
    void draw()
    {
        var code = Code;
        row.Opacity = state == MCodeState.checking ? 0.55 : 1;
        for (var i = 0; i < 6; i++)
        {
            digits[i].Text = i < code.Length ? code[i].ToString() : "";
            var next = input.IsFocused && i == Math.Min(code.Length, 5);
            boxes[i].BorderBrush = state switch
            {
                MCodeState.good => W.c.good,
                MCodeState.bad => W.c.critical,
                _ => next ? W.c.series1 : W.c.border,
            };
            boxes[i].BorderThickness = new Thickness(next || state is MCodeState.good or MCodeState.bad ? 2 : 1);
        }
    }
}
