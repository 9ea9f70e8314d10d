using System;
using System.Windows.Markup;

namespace MelsaRa.DiskImage.Resources.Properties
{
    /// <summary>
    ///   XAML markup extension giving the text of a <see cref="Resources"/> key, e.g. {trans:TranslationBinding Key}.
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class TranslationBinding : MarkupExtension
    {
        public TranslationBinding() {
        }

        public TranslationBinding(string key) {
            Key = key;
        }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider) {
            return Resources.ResourceManager.GetString(Key, Resources.Culture);
        }
    }
}
