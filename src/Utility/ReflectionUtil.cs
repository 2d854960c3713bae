/*
 * Reads and writes non-public fields and calls non-public methods by name through
 * Type.InvokeMember. The static variants pass a null target.
 */
using System.Reflection;

namespace LightLDAP.Utility
{
  public class ReflectionUtil
  {
    public static void SetStaticField(System.Type type, string name, object value)
    {
      // Only non-public members are searched, so a public field or method of that name is not
      // found. InvokeMember then throws MissingFieldException or MissingMethodException.
      type.InvokeMember(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.SetField, null, null, new object[1]{ value });
    }

    public static void SetField(System.Type type, string name, object obj, object value)
    {
      type.InvokeMember(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetField, null, obj, new object[1]
      {
        value
      });
    }

    public static T GetField<T>(System.Type type, string name, object obj)
    {
      // The cast to T throws InvalidCastException when the field's value has another type. For a
      // value-type T, a null value also throws.
      return (T) type.InvokeMember(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField, null, obj, null);
    }

    public static void ExecuteStaticMethod(System.Type type, string methodName, object[] args)
    {
      type.InvokeMember(methodName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, null, args);
    }

    public static T ExecuteMethod<T>(System.Type type, string methodName, object obj, params object[] args)
    {
      return (T) type.InvokeMember(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, obj, args);
    }
  }
}
