/*
 * Helpers for building Avalonia controls in code. Each returns the control it was called on, so
 * calls can be chained. The Assign overloads also hand that control out through an out variable,
 * so it can be used later without breaking the chain.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;

public static class MyAvaloniaExtensions
{
    public static Button OnClick(this Button b, Action<Button, RoutedEventArgs> a)
    {
        // The sender is cast back to Button. A null action is simply skipped when the click fires.
        b.Click += (s, e) => a?.Invoke((Button)s, e);
        return b;
    }
    /// <summary>
    /// All four Grid attached properties are set, so both spans go back to 1 unless given. Note
    /// that colspan comes before rowspan in the parameter list.
    /// </summary>
    public static Control SetGrid(this Control c, int row, int column, int colspan = 1, int rowspan = 1)
    {
        c.SetValue(Grid.RowProperty, row);
        c.SetValue(Grid.ColumnProperty, column);
        c.SetValue(Grid.RowSpanProperty, rowspan);
        c.SetValue(Grid.ColumnSpanProperty, colspan);
        return c;
    }
    public static TextBox Assign(this TextBox o, out TextBox r)
    {
        r = o;
        return r;
    }
    public static Label Assign(this Label o, out Label r)
    {
        r = o;
        return r;
    }
    public static ComboBox Assign(this ComboBox o, out ComboBox r)
    {
        r = o;
        return r;
    }
    public static ListBox Assign(this ListBox o, out ListBox r)
    {
        r = o;
        return r;
    }
    public static Control Assign(this Control o, out Control r)
    {
        r = o;
        return r;
    }

}
