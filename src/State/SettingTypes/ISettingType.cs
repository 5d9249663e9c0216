/*
 * A setting value that copies from another setting and round-trips through a string.
 */
namespace RenlaLio.State.SettingTypes;

public interface ISettingType
{
    void SetValue(ISettingType newValue);
    string Serialize();
    void Deserialize(string str);
}
