// Stand-in for the Java interop layer of Xamarin.Android (Java.Lang, Java.Lang.Reflect, Java.Util, Java.Interop,
// Android.Runtime) as far as the Droid files call it. "Java reflection" here looks up .NET methods marked [Export].
using System;
using System.Linq;
using System.Reflection;

namespace Android.Runtime
{
    public interface IJavaObject
    {
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Java.Lang
{
    public class Object : Android.Runtime.IJavaObject
    {
        public Class Class => Class.FromType(GetType());

        public static implicit operator Object(int value)
        {
            return new Integer(value);
        }
    }

    public sealed class Integer : Object
    {
        public Integer(int value)
        {
            Value = value;
        }

        public int Value { get; }
    }

    public sealed class String : Object
    {
        private readonly string _value;

        public String(string value)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value;
        }
    }

    public sealed class Class : Object
    {
        private readonly Type _type;

        private Class(Type type)
        {
            _type = type;
        }

        public static Class FromType(Type type)
        {
            return new Class(type);
        }

        /// <summary>
        /// Finds the method exported under the Java name with the given parameter types.
        /// </summary>
        public Reflect.Method GetMethod(string name, params Class[] parameterTypes)
        {
            var method = _type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(m =>
                m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == name &&
                m.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameterTypes.Select(c => c._type)));
            if (method == null)
            {
                // A missing method throws .NET's MissingMethodException here. Java throws
                // NoSuchMethodException.
                throw new MissingMethodException(_type.Name, name);
            }
            return new Reflect.Method(method);
        }
    }
}

namespace Java.Lang.Reflect
{
    public sealed class Method : Java.Lang.Object
    {
        private readonly MethodInfo _method;

        internal Method(MethodInfo method)
        {
            _method = method;
        }

        /// <summary>
        /// Calls the method; a Java result arrives as a plain object whose Instance is the peer.
        /// </summary>
        public Java.Lang.Object Invoke(Java.Lang.Object receiver, params Java.Lang.Object[] args)
        {
            var values = args.Select(a => a is Integer i ? (object)i.Value : a).ToArray();
            // The result is always wrapped in a Peer, even when it is null. Java's Method.invoke
            // returns null for a null result or a void method.
            return new Peer(_method.Invoke(receiver, values));
        }

        private sealed class Peer : Java.Lang.Object
        {
            public Peer(object instance)
            {
                Instance = instance;
            }

            public object Instance { get; }
        }
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        private readonly Guid _value;

        private UUID(Guid value)
        {
            _value = value;
        }

        public static UUID FromString(string name)
        {
            return new UUID(Guid.Parse(name));
        }

        public override string ToString()
        {
            return _value.ToString();
        }
    }
}
