/*
 * Calls static members of the program by name, public or not; Window, Field and Nested all look on
 * MainWindow.
 */
using System.Reflection;

namespace BridaNo.Tests;

/// <summary>Reaches the program's own private rules, which it calls itself.</summary>
internal static class Reflect
{
    private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

    /// <summary>
    /// A missing name gives null here and fails at once, so a renamed rule breaks its test.
    /// </summary>
    public static T Call<T>(Type type, string name, params object?[] args) => (T)type.GetMethod(name, Any)!.Invoke(null, args)!;

    public static T Window<T>(string name, params object?[] args) => Call<T>(typeof(MainWindow), name, args);

    public static T Field<T>(string name) => (T)typeof(MainWindow).GetField(name, Any)!.GetValue(null)!;

    public static Type Nested(string name) => typeof(MainWindow).GetNestedType(name, BindingFlags.NonPublic)!;
}
