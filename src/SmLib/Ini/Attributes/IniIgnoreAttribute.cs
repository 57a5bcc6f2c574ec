/*
 * Data-free marker attribute for properties and fields; only its presence matters.
 */
using System;

namespace SmLib.Ini.Attributes
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class IniIgnoreAttribute : Attribute
    {
        public IniIgnoreAttribute()
        {
        }
    }
}
