/*
 * Reads instance fields and calls instance methods that are not public, found by name on the
 * object's runtime type.
 */
using System.Reflection;

namespace ctlwincs.Tests
{
    // Reaches the form's private members, as its event handlers do.
    static class Private
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;

        public static T Get<T>(object o, string name)
        {
            // If the name is wrong, GetField returns null and this line throws
            // NullReferenceException.
            return (T)o.GetType().GetField(name, Flags).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, Flags).Invoke(o, args);
        }
    }
}
