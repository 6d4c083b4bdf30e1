/*
 * Converts DateTimeOffset and nullable DateTimeOffset values between JSON and epoch seconds
 * through Newtonsoft.Json. Writing parses the value's string form and emits a number of seconds.
 * Reading accepts a numeric string as seconds or a date string, and otherwise keeps the existing
 * value. One shared instance is built in the static constructor.
 */
using AutoMapper.Internal;
using Newtonsoft.Json;

namespace IxvaVel;
public class DateTimeOffsetToTimestampJsonConverter : JsonConverter
{
    public static DateTimeOffsetToTimestampJsonConverter Instance { get; private set; }

    static DateTimeOffsetToTimestampJsonConverter()
    {
        Instance = new DateTimeOffsetToTimestampJsonConverter();
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        // When the value is null or its string form does not parse, nothing at all is written for
        // it.
        if (value != null && DateTimeOffset.TryParse(value.ToString(), out var dateTimeOffset))
        {
            // Only the clock time from DateTime is passed on, without the offset.
            writer.WriteValue(AgileLabs.DateTimeExtension.GetEpochSeconds(dateTimeOffset.DateTime));
        }
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        var strValue = reader.Value?.ToString();
        // Numbers are tried before dates, so a value such as "1700000000" is read as seconds and
        // not as a date string.
        if (long.TryParse(strValue, out var longValue))
        {
            var dateTime = AgileLabs.DateTimeExtension.FromEpochSeconds(longValue);
            // ToLocalTime is applied first, so the resulting DateTimeOffset carries the machine's
            // local offset.
            return new DateTimeOffset(dateTime.ToLocalTime());
        }
        if (DateTime.TryParse(strValue, out var dateTime1))
        {
            return new DateTimeOffset(dateTime1);
        }
        return existingValue;
    }

    public override bool CanConvert(Type objectType)
    {
        var realyType = objectType;
        // Nullable DateTimeOffset is unwrapped so that it is accepted as well.
        if (objectType.IsNullableType())
        {
            realyType = Nullable.GetUnderlyingType(objectType) ?? objectType;
        }
        return realyType == typeof(DateTimeOffset);
    }
}
