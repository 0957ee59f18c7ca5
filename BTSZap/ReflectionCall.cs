using System;
using System.Linq;

namespace BTSZap
{
    /// <summary>
    /// Reflection calls. Used to avoid visual studio from complaining about requiring Biztalk Deployment framework
    /// so "casted" as an object and use reflection to access object methods
    /// </summary>
    static class ReflectionCall
    {
        /// <summary>
        /// Call a void method,without property
        /// </summary>
        /// <param name="instance">Object</param>
        /// <param name="methodName">Method name</param>
        /// <param name="args">Arguments</param>
        public static void VoidCall(this object instance, string methodName, params object[] args)
        {
            // With no lookup flags, InvokeMember searches public instance and static members, and
            // the overload is chosen from the runtime types of args. An exception thrown by the
            // target comes back wrapped in TargetInvocationException.
            instance.GetType().InvokeMember(methodName, System.Reflection.BindingFlags.InvokeMethod, null, instance, args);
        }

        /// <summary>
        /// Invoke a method, without using properties.
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="methodName"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static object ObjectCall(this object instance, string methodName, params object[] args)
        {
            // Returns null for a void method or a null result.
            return instance.GetType().InvokeMember(methodName, System.Reflection.BindingFlags.InvokeMethod, null, instance, args);
        }

        /// <summary>
        /// Invoke a method and returns typed result.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="instance"></param>
        /// <param name="methodName"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static T Call<T>(this object instance, string methodName, params object[] args)
        {
            // The cast unboxes value types, so T must be the exact returned type; an int result
            // cannot be read as long.
            return (T)instance.GetType().InvokeMember(methodName, System.Reflection.BindingFlags.InvokeMethod, null, instance, args);
        }

        /// <summary>
        /// Create an instance
        /// </summary>
        /// <param name="typ"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static object CreateInstance(this Type typ, params object[] args)
        {
            // The constructor is picked from the argument types; a null argument can make the
            // choice ambiguous.
            return Activator.CreateInstance(typ, args);
        }

        /// <summary>
        /// Create an instance
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="typ"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static T CreateInstance<T>(this Type typ, params object[] args)
        {
            return (T)Activator.CreateInstance(typ, args);
        }

        /// <summary>
        /// Set a property
        /// </summary>
        /// <param name="property"></param>
        /// <param name="instance"></param>
        /// <param name="value"></param>
        public static void SetProperty(this object instance, string property, object value)
        {
            // The value is passed as the setter's single argument; conversion to the property type
            // is left to the default binder.
            instance.GetType().InvokeMember(property, System.Reflection.BindingFlags.SetProperty, null, instance, new object[] { value });
        }

        /// <summary>
        /// Gets a property.
        /// </summary>
        /// <param name="property"></param>
        /// <param name="instance"></param>
        /// <returns></returns>
        public static object GetProperty(this object instance, string property)
        {
            // Only public properties are found; a missing name throws MissingMethodException.
            return instance.GetType().InvokeMember(property, System.Reflection.BindingFlags.GetProperty, null, instance, null);
        }

        /// <summary>
        /// Gets a property of a given type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="property"></param>
        /// <param name="instance"></param>
        /// <returns></returns>
        public static T GetProperty<T>(this object instance, string property)
        {
            return (T)instance.GetType().InvokeMember(property, System.Reflection.BindingFlags.GetProperty, null, instance, null);
        }
    }
}
