/*
 * A tile user control whose icon image, glyph text, title, description, command and command
 * parameter are WPF dependency properties, so callers can set, bind or style them. Each CLR
 * property only forwards to GetValue or SetValue on its registered field. Bindings and XAML set
 * values through the dependency property system without calling these accessors, so logic added to
 * a getter or setter would be skipped for bound values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaRa.DiskImage.WinApp.UI.Controls
{
    public partial class ActionTileControl : UserControl
    {
        /// <summary>
        /// Registered with a null default, so a tile with no image reports a null IconSource rather
        /// than an empty image.
        /// </summary>
        public static readonly DependencyProperty IconSourceProperty =
            DependencyProperty.Register(nameof(IconSource), typeof(ImageSource), typeof(ActionTileControl), new PropertyMetadata(null));

        /// <summary>
        /// Defaults to an empty string, as do Title and Description, so readers get a non-null
        /// string unless null is assigned explicitly.
        /// </summary>
        public static readonly DependencyProperty IconGlyphProperty =
            DependencyProperty.Register(nameof(IconGlyph), typeof(string), typeof(ActionTileControl), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(ActionTileControl), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(nameof(Description), typeof(string), typeof(ActionTileControl), new PropertyMetadata(string.Empty));

        /// <summary>
        /// The null default means no command is attached until a caller sets or binds one.
        /// </summary>
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(ActionTileControl), new PropertyMetadata(null));

        /// <summary>
        /// Typed as object, so any value or null can be passed along with the command.
        /// </summary>
        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(ActionTileControl), new PropertyMetadata(null));

        public ActionTileControl()
        {
            // Loads the control's XAML. It must run before any element named in the markup is
            // used.
            InitializeComponent();
        }

        public ImageSource IconSource
        {
            get { return (ImageSource)GetValue(IconSourceProperty); }
            set { SetValue(IconSourceProperty, value); }
        }

        public string IconGlyph
        {
            get { return (string)GetValue(IconGlyphProperty); }
            set { SetValue(IconGlyphProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            // No cast is needed because the property was registered with type object.
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }
    }
}
