// Stand-in for the maker's MelsaRa.Shared.Lib (not available): resource managers that fill in #PLACEHOLDER# texts.
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace MelsaRa.Shared.Lib.Base.Localization
{
    public static class CustomResourceManager
    {
        /// <summary>Gives every strongly typed resource class of the assembly a manager that replaces the application's placeholders.</summary>
        public static void Install(Assembly assembly)
            => Install<PlaceholderResourceManager>(assembly, (baseName, owner) => new PlaceholderResourceManager(baseName, owner));

        /// <summary>Replaces the cached "resourceMan" of each strongly typed resource class with the factory's.</summary>
        public static void Install<T>(Assembly assembly, Func<string, Assembly, T> factory) where T : ResourceManager
        {
            const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = Array.FindAll(ex.Types, t => t != null);
            }
            foreach (Type type in types)
            {
                FieldInfo field = type.GetField("resourceMan", Static);
                PropertyInfo property = type.GetProperty("ResourceManager", Static);
                if (field == null || property == null || !typeof(ResourceManager).IsAssignableFrom(field.FieldType))
                    continue;
                if (property.GetValue(null) is not ResourceManager current || current is T)
                    continue;
                field.SetValue(null, factory(current.BaseName, assembly));
            }
        }
    }

    public class PlaceholderResourceManager : ResourceManager
    {
        public PlaceholderResourceManager(string baseName, Assembly assembly) : base(baseName, assembly) { }

        public override string GetString(string name, CultureInfo culture)
            => AppResourceManager.Replace(base.GetString(name, culture));
    }

    /// <summary>The application's placeholder texts ("#APPNAME#" and so on) that the resource managers fill in.</summary>
    public class AppResourceManager
    {
        private static volatile ReplacementTexts _current;

        public class ReplacementTexts
        {
            private readonly System.Collections.Generic.List<(string Key, string Value)> _items = new();

            public bool IsFinished { get; private set; }

            public void AddReplacement(string placeholder, string text)
            {
                if (IsFinished)
                    throw new InvalidOperationException("The replacement texts are finished.");
                _items.RemoveAll(item => item.Key == placeholder);
                _items.Add((placeholder, text ?? string.Empty));
            }

            /// <summary>Closes the set; longer placeholders go first, so none is cut by a shorter one it contains.</summary>
            public void Finish()
            {
                _items.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
                IsFinished = true;
            }

            internal string Apply(string text)
            {
                foreach (var (key, value) in _items)
                    text = text.Replace(key, value, StringComparison.Ordinal);
                return text;
            }
        }

        public void SetReplacements(ReplacementTexts replacements)
        {
            if (replacements != null && !replacements.IsFinished)
                replacements.Finish();
            _current = replacements;
        }

        public static string Replace(string text)
        {
            var current = _current;
            return string.IsNullOrEmpty(text) || current == null || text.IndexOf('#') < 0 ? text : current.Apply(text);
        }
    }
}
