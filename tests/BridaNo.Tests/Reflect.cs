using System.Reflection;

namespace BridaNo.Tests;

/// <summary>Calls the program's own private static rules, as the program does.</summary>
internal static class Reflect
{
    public static object? Call(Type type, string name, params object?[] args) =>
        type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)!.Invoke(null, args);

    public static T Call<T>(Type type, string name, params object?[] args) => (T)Call(type, name, args)!;

    public static T Window<T>(string name, params object?[] args) => Call<T>(typeof(MainWindow), name, args);
}
