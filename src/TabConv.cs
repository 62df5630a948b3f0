/*
 * Converter returning true when the bound tab index equals the integer parameter string.
 */
using Avalonia.Data.Converters;

namespace QuareVik;

public static class TabConv
{
    public static readonly IValueConverter Is = new FuncValueConverter<int, string, bool>((tab, p) => p != null && int.TryParse(p, out int n) && n == tab);
}
