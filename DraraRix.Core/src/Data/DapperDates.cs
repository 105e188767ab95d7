using System.Data;
using System.Runtime.CompilerServices;
using Dapper;

namespace DraraRix.Core.Data;

/// <summary>
/// School dates are DateOnly and bell times TimeOnly throughout; Dapper maps neither by itself, so
/// both are taught to it once, when this assembly loads: a date column reads as a DateOnly, and a
/// DateOnly or TimeOnly argument goes to Npgsql as date or time. Npgsql hands a date column over as
/// a DateOnly, so a row that keeps it in a DateTime gets it at midnight, as it used to.
/// </summary>
internal static class DapperDates
{
    [ModuleInitializer]
    internal static void Register()
    {
        SqlMapper.AddTypeHandler(new DateHandler());
        SqlMapper.AddTypeHandler(new TimeHandler());
        SqlMapper.AddTypeHandler(new DateTimeHandler());
    }

    private sealed class DateTimeHandler : SqlMapper.TypeHandler<DateTime>
    {
        public override void SetValue(IDbDataParameter parameter, DateTime value)
        {
            parameter.DbType = DbType.DateTime;
            parameter.Value = value;
        }

        public override DateTime Parse(object value) => value switch
        {
            DateOnly d => d.ToDateTime(TimeOnly.MinValue),
            _ => Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    private sealed class DateHandler : SqlMapper.TypeHandler<DateOnly>
    {
        public override void SetValue(IDbDataParameter parameter, DateOnly value)
        {
            parameter.DbType = DbType.Date;
            parameter.Value = value;
        }

        public override DateOnly Parse(object value) => value switch
        {
            DateOnly d => d,
            DateTime t => DateOnly.FromDateTime(t),
            _ => DateOnly.Parse(value.ToString()!, System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    private sealed class TimeHandler : SqlMapper.TypeHandler<TimeOnly>
    {
        public override void SetValue(IDbDataParameter parameter, TimeOnly value)
        {
            parameter.DbType = DbType.Time;
            parameter.Value = value;
        }

        public override TimeOnly Parse(object value) => value switch
        {
            TimeOnly t => t,
            TimeSpan s => TimeOnly.FromTimeSpan(s),
            DateTime d => TimeOnly.FromDateTime(d),
            _ => TimeOnly.Parse(value.ToString()!, System.Globalization.CultureInfo.InvariantCulture),
        };
    }
}
