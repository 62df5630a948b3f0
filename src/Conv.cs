/*
 * Static value converters for XAML bindings that map model values (tunnel state strings, counts,
 * prices and plans) to booleans, brushes and Russian text, plus a Russian plural helper.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace QuareVik;

public static class Conv
{
    /// <summary>
    /// Bound to an int, this yields text such as "5 дней" through Words.Days.
    /// </summary>
    public static readonly IValueConverter Plural = new FuncValueConverter<int, string>(Words.Days);
    public static readonly IValueConverter NotNull = new FuncValueConverter<object?, bool>(v => v != null);
    public static readonly IValueConverter IsNull = new FuncValueConverter<object?, bool>(v => v == null);
    public static readonly IValueConverter NotEmpty = new FuncValueConverter<string?, bool>(s => !string.IsNullOrEmpty(s));
    public static readonly IValueConverter StateOn = new FuncValueConverter<string, bool>(s => s == "on");
    public static readonly IValueConverter StateOff = new FuncValueConverter<string, bool>(s => s == "off");
    public static readonly IValueConverter StateConnecting = new FuncValueConverter<string, bool>(s => s == "connecting");
    /// <summary>
    /// Only "on" changes the power button colours; every other state, including "connecting", uses
    /// the "off" colours.
    /// </summary>
    public static readonly IValueConverter PowerBg = new FuncValueConverter<string, IBrush>(s => s == "on" ? Brushes.White : new SolidColorBrush(Color.Parse("#29FFFFFF")));
    public static readonly IValueConverter PowerFg = new FuncValueConverter<string, IBrush>(s => s == "on" ? new SolidColorBrush(Color.Parse("#0B665A")) : Brushes.White);
    public static readonly IValueConverter Rubles = new FuncValueConverter<int, string>(n => n.ToString("N0", new CultureInfo("ru-RU")) + " ₽");
    /// <summary>
    /// Price per 30 days uses integer division, and Math.Max keeps days of zero from dividing by
    /// zero; price 1000 for 90 days gives 1000*30/90 = 333.
    /// </summary>
    public static readonly IValueConverter Monthly = new FuncValueConverter<Plan?, string>(p => p == null ? "" : $"{p.price} ₽ · {p.price * 30 / Math.Max(1, p.days)} ₽ за месяц");
}

public static class Words
{
    public static string Plural(int n, string one, string few, string many)
    {
        // Numbers from 11 to 19 take the "many" form; otherwise a last digit of 1 takes "one" and
        // 2 to 4 take "few". So 21 gives "21 день", 3 gives "3 дня" and 12 gives "12 дней".
        int m10 = n % 10, m100 = n % 100;
        return $"{n} " + (m100 > 10 && m100 < 20 ? many : m10 == 1 ? one : m10 > 1 && m10 < 5 ? few : many);
    }
    public static string Days(int n) => Plural(n, "день", "дня", "дней");
}
