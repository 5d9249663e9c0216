/*
 * Holds one setting value of type T that converts implicitly to and from T and round-trips through
 * text: ToString writes it and parsing reads it back.
 */
using System;

namespace RenlaLio.State.SettingTypes;

public class ValueSetting<T> : ISettingType
{
    public T Value;

    public static implicit operator T(ValueSetting<T> valueSetting)
    {
        return valueSetting.Value;
    }
    public static implicit operator ValueSetting<T>(T value)
    {
        return new ValueSetting<T>
        {
            Value = value
        };
    }

    public string Serialize()
    {
        return Value.ToString();
    }
    public void Deserialize(string str)
    {
        // Convert.ChangeType cannot turn a string into an enum, so enums go through Enum.Parse.
        if (typeof(T).IsEnum)
        {
            Value = (T) Enum.Parse(typeof(T), str);
        }
        else
        {
            Value = (T) Convert.ChangeType(str, typeof(T));
        }
    }
    public void SetValue(ISettingType newValue)
    {
        if (newValue is ValueSetting<T> setVal)
        {
            Value = setVal.Value;
        }
    }
    public void SetValue(T value)
    {
        Value = value;
    }
}
