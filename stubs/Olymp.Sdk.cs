// Stand-in for the host application's SDK (Olymp.Sdk): the string loader, which returns the id it
// is given, and the attribute that names an enum value's text.
using System;

namespace Olymp.Sdk.Resources
{
    public static class StringLoader
    {
        public static string LoadString(string id)
        {
            return id;
        }
    }
}

namespace Olymp.Sdk.Helper
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class LocalizableDescriptionAttribute : Attribute
    {
        public LocalizableDescriptionAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }
}
