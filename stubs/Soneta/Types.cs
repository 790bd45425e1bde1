// Stand-in for the host ERP's value types (Soneta.Types): dates, periods, money and percents.
using System;
using System.Globalization;

namespace Soneta.Types
{
    public struct Date : IComparable<Date>, IEquatable<Date>
    {
        readonly DateTime d;
        public Date(DateTime dt) { d = dt.Date; }
        public Date(int year, int month, int day) { d = new DateTime(year, month, day); }
        public static readonly Date Empty = new Date();
        public static readonly Date MinValue = new Date(1900, 1, 1);
        public static readonly Date MaxValue = new Date(9999, 12, 31);
        public static Date Today => new Date(DateTime.Today);
        public int Year => d.Year;
        public int Month => d.Month;
        public bool IsEmpty => d == DateTime.MinValue;
        public Date AddDays(int n) => new Date(d.AddDays(n));
        public Date AddMonths(int n) => new Date(d.AddMonths(n));
        public Date AddYears(int n) => new Date(d.AddYears(n));
        public Date FirstDayMonth() => new Date(d.Year, d.Month, 1);
        public Date LastDayYear() => new Date(d.Year, 12, 31);
        public Date LastDayMonth() => FirstDayMonth().AddMonths(1).AddDays(-1);
        public static implicit operator DateTime(Date x) => x.d;
        public static implicit operator Date(DateTime x) => new Date(x);
        public static bool operator ==(Date a, Date b) => a.d == b.d;
        public static bool operator !=(Date a, Date b) => a.d != b.d;
        public static bool operator <(Date a, Date b) => a.d < b.d;
        public static bool operator >(Date a, Date b) => a.d > b.d;
        public static bool operator <=(Date a, Date b) => a.d <= b.d;
        public static bool operator >=(Date a, Date b) => a.d >= b.d;
        public static Date operator +(Date a, int n) => a.AddDays(n);
        public int CompareTo(Date o) => d.CompareTo(o.d);
        public bool Equals(Date o) => d == o.d;
        public override bool Equals(object o) => o is Date x && x.d == d || o is DateTime t && t == d;
        public override int GetHashCode() => d.GetHashCode();
        public override string ToString() => IsEmpty ? "" : d.ToString("yyyy-MM-dd");
    }

    public struct FromTo : IEquatable<FromTo>
    {
        public FromTo(Date from, Date to) { From = from; To = to; }
        public Date From { get; }
        public Date To { get; }
        public static readonly FromTo All = new FromTo(Date.MinValue, Date.MaxValue);
        public static readonly FromTo Empty = new FromTo();
        public static FromTo Month(Date d) => new FromTo(d.FirstDayMonth(), d.LastDayMonth());
        public static FromTo Month(int year, int month) => Month(new Date(year, month, 1));
        public static FromTo Year(int year) => new FromTo(new Date(year, 1, 1), new Date(year, 12, 31));
        public bool Contains(Date d) => d >= From && d <= To;
        public static bool operator ==(FromTo a, FromTo b) => a.Equals(b);
        public static bool operator !=(FromTo a, FromTo b) => !a.Equals(b);
        public bool Equals(FromTo o) => From == o.From && To == o.To;
        public override bool Equals(object o) => o is FromTo x && Equals(x);
        public override int GetHashCode() => From.GetHashCode() ^ To.GetHashCode();
        public override string ToString() => From + ".." + To;
    }

    public struct YearMonth
    {
        public YearMonth(Date d) { Year = d.Year; Month = d.Month; }
        public YearMonth(int year, int month) { Year = year; Month = month; }
        public int Year { get; }
        public int Month { get; }
        public Date FirstDay => new Date(Year, Month, 1);
        public Date LastDay => FirstDay.LastDayMonth();
        public FromTo ToFromTo() => new FromTo(FirstDay, LastDay);
        public override bool Equals(object o) => o is YearMonth y && y.Year == Year && y.Month == Month;
        public override int GetHashCode() => Year * 12 + Month;
        public override string ToString() => Year + "-" + Month.ToString("00");
    }

    public struct Currency
    {
        public Currency(decimal value) { Value = value; Symbol = "PLN"; }
        public Currency(decimal value, string symbol) { Value = value; Symbol = symbol; }
        public decimal Value { get; }
        public string Symbol { get; }
        public static readonly Currency Zero = new Currency(0m);
        public static implicit operator Currency(decimal v) => new Currency(v);
        public static Currency operator +(Currency a, Currency b) => new Currency(a.Value + b.Value, a.Symbol);
        public static Currency operator -(Currency a, Currency b) => new Currency(a.Value - b.Value, a.Symbol);
        public static Currency operator -(Currency a) => new Currency(-a.Value, a.Symbol);
        public static Currency operator *(Currency a, decimal b) => new Currency(a.Value * b, a.Symbol);
        public static Currency operator *(decimal b, Currency a) => new Currency(a.Value * b, a.Symbol);
        public static Currency operator /(Currency a, decimal b) => new Currency(a.Value / b, a.Symbol);
        public static bool operator ==(Currency a, Currency b) => a.Value == b.Value;
        public static bool operator !=(Currency a, Currency b) => a.Value != b.Value;
        public override bool Equals(object o) => o is Currency c && c.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString("0.00", CultureInfo.InvariantCulture) + " " + Symbol;
    }

    public struct Percent
    {
        public Percent(decimal value) { Value = value; }
        public Percent(decimal numerator, decimal denominator) { Value = numerator / denominator; }
        public decimal Value { get; }
        public static readonly Percent Zero = new Percent(0m);
        public override bool Equals(object o) => o is Percent p && p.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => (Value * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%";
    }
}
