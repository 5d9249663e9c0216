/*
 * A key binding: the action's name and the scancode bound to it, round-tripped through its
 * name so saved bindings survive reordering.
 */
using System;
using OpenTK.Platform;

namespace RenlaLio.State.SettingTypes;

public class InputSetting : ISettingType
{
    public readonly string Name;
    public Scancode Key;

    public InputSetting(string name, Scancode key)
    {
        Name = name;
        Key = key;
    }

    public void Set(Scancode key)
    {
        Key = key;
    }

    public void SetValue(ISettingType newValue)
    {
        if (newValue is InputSetting input)
            Key = input.Key;
    }

    public string Serialize()
    {
        return Key.ToString();
    }

    public void Deserialize(string str)
    {
        Key = Enum.Parse<Scancode>(str);
    }
}
