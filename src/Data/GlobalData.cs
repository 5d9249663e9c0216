/*
 * Keeps one shared object per type for the whole client, plus the selected character's id and
 * type. Get returns null when nothing is stored, and Logout clears the store before saving the
 * local account through Settings.
 */
using System;
using System.Collections.Generic;
using RenlaLio.State;

namespace RenlaLio.Data;

public static class GlobalData
{
    private static readonly Dictionary<Type, IGlobalData> DataStorage = new();

    public static int SelectedCharacterId;
    public static ushort CharacterType;

    public static T Get<T>() where T : class, IGlobalData
    {
        return DataStorage.TryGetValue(typeof(T), out var data) ? (T)data : null;
    }

    public static bool TryGet<T>(out T data)
    {
        if (DataStorage.TryGetValue(typeof(T), out var storedData))
        {
            data = (T)storedData;
            return true;
        }

        data = default;
        return false;
    }

    public static bool Contains<T>() where T : class, IGlobalData
        => DataStorage.ContainsKey(typeof(T));

    /// <summary>
    /// The key is the generic argument, not the runtime type. An object must be read back with the
    /// same T it was added under. A second Add of the same T overwrites the first.
    /// </summary>
    public static void Add<T>(T data) where T : class, IGlobalData
        => DataStorage[typeof(T)] = data;

    public static void Remove<T>() where T : class, IGlobalData
        => DataStorage.Remove(typeof(T));

    public static void Logout()
    {
        DataStorage.Clear();
        Settings.SaveLocalAccount();
    }
}
