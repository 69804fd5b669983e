using Java.Lang;
using System;

namespace Seagull.Mobile.PrintPortal.Droid
{
    /// <summary>
    /// Static helper method for dynamic java casting.
    /// </summary>
    /// <see cref="http://forums.xamarin.com/discussion/9283/calling-instance-methods-returning-dynamic-type-in-c-sharp-and-java-interop"/>
    public static class ObjectTypeHelper
    {
        /// <summary>
        /// Reads the Instance property by reflection; returns null if there is no such property or
        /// the value is not a T.
        /// </summary>
        public static T Cast<T>(this Java.Lang.Object obj) where T : class
        {
            var propInfo = obj.GetType().GetProperty("Instance");
            return propInfo == null ? null : propInfo.GetValue(obj, null) as T;
        }

    }
}
