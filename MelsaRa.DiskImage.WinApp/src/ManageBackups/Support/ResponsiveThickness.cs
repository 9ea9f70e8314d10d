/*
 * Sets Padding and Margin values that depend on the width of the hosting window. Setting any of
 * the attached properties calls WidthClass.Track, which hooks the element's Loaded and SizeChanged
 * events. Each of those events measures the width once and passes it first to Padding.Apply and
 * then to Margin.Apply. ThicknessList and its converter let XAML write several margins in one
 * attribute string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Support
{
    /// <summary>
    /// Width classes of the window hosting an element; the responsive Padding and Margin
    /// values are picked by them.
    /// </summary>
    internal static class WidthClass
    {
        /// <summary>
        /// These breakpoints are compared with ActualWidth, which is in device-independent units. A
        /// width equal to a breakpoint falls into the class above it.
        /// </summary>
        public const double Medium = 1024;
        public const double Large = 1440;
        public const double Huge = 1920;

        /// <summary>
        /// This is a private flag on each element, false by default. Without it, every further
        /// property set would attach one more pair of handlers.
        /// </summary>
        private static readonly DependencyProperty TrackedProperty =
            DependencyProperty.RegisterAttached("Tracked", typeof(bool), typeof(WidthClass), new PropertyMetadata(false));

        /// <summary>
        /// The window's width is used so that every element in one window switches class together.
        /// The element's own width is used only when it is not in a window yet.
        /// </summary>
        public static double Of(FrameworkElement element) => Window.GetWindow(element)?.ActualWidth ?? element.ActualWidth;

        /// <summary>Hooks the element once, so its values follow every size change.</summary>
        public static void Track(FrameworkElement element)
        {
            if ((bool)element.GetValue(TrackedProperty))
                return;

            element.SetValue(TrackedProperty, true);
            // Setting a property does not apply anything at once. Values take effect at the next
            // Loaded or SizeChanged of the element.
            element.SizeChanged += (_, _) => Apply(element);
            element.Loaded += (_, _) => Apply(element);
        }

        private static void Apply(FrameworkElement element)
        {
            // The width is read once and shared, so padding and margin always judge the same
            // width.
            double width = Of(element);
            Padding.Apply(element, width);
            Margin.Apply(element, width);
        }
    }

    /// <summary>Padding of a control per window width class.</summary>
    public static class Padding
    {
        /// <summary>
        /// Each property is a Thickness? that defaults to null, so a class that is never set leaves
        /// the current padding as it is.
        /// </summary>
        public static readonly DependencyProperty SmallAndBelowProperty = Register("SmallAndBelow");
        public static readonly DependencyProperty MediumProperty = Register("Medium");
        public static readonly DependencyProperty LargeAndAboveProperty = Register("LargeAndAbove");

        public static Thickness? GetSmallAndBelow(DependencyObject o) => (Thickness?)o.GetValue(SmallAndBelowProperty);
        public static void SetSmallAndBelow(DependencyObject o, Thickness? value) => o.SetValue(SmallAndBelowProperty, value);
        public static Thickness? GetMedium(DependencyObject o) => (Thickness?)o.GetValue(MediumProperty);
        public static void SetMedium(DependencyObject o, Thickness? value) => o.SetValue(MediumProperty, value);
        public static Thickness? GetLargeAndAbove(DependencyObject o) => (Thickness?)o.GetValue(LargeAndAboveProperty);
        public static void SetLargeAndAbove(DependencyObject o, Thickness? value) => o.SetValue(LargeAndAboveProperty, value);

        private static DependencyProperty Register(string name) =>
            DependencyProperty.RegisterAttached(name, typeof(Thickness?), typeof(Padding),
                new PropertyMetadata(null, (o, _) => { if (o is FrameworkElement e) WidthClass.Track(e); }));

        internal static void Apply(FrameworkElement element, double width)
        {
            // Only a Control has a Padding. Other elements are still tracked here, but their
            // padding values are ignored.
            if (element is not Control control)
                return;

            // For example, a width of 800 picks SmallAndBelow, 1200 picks Medium, and 1440 picks
            // LargeAndAbove.
            Thickness? value = width < WidthClass.Medium ? GetSmallAndBelow(control)
                : width < WidthClass.Large ? GetMedium(control)
                : GetLargeAndAbove(control);
            // A null value for the chosen class keeps the last padding, which may be one set
            // earlier for a different class.
            if (value.HasValue)
                control.Padding = value.Value;
        }
    }

    /// <summary>
    /// Margins of an element at the huge width class: the first entry applies there, the second
    /// below it.
    /// </summary>
    public static class Margin
    {
        public static readonly DependencyProperty HugeProperty =
            DependencyProperty.RegisterAttached("Huge", typeof(ThicknessList), typeof(Margin),
                new PropertyMetadata(null, (o, _) => { if (o is FrameworkElement e) WidthClass.Track(e); }));

        public static ThicknessList GetHuge(DependencyObject o) => (ThicknessList)o.GetValue(HugeProperty);

        public static void SetHuge(DependencyObject o, ThicknessList value) => o.SetValue(HugeProperty, value);

        internal static void Apply(FrameworkElement element, double width)
        {
            // A list that is missing or empty leaves the margin unchanged.
            if (element.GetValue(HugeProperty) is not ThicknessList list || list.Count == 0)
                return;

            // With "0,0,0,0;8,8,8,8", a width of 1920 gives a zero margin and 1600 gives 8 on each
            // side. A list with one entry keeps the current margin below 1920.
            if (width >= WidthClass.Huge)
                element.Margin = list[0];
            else if (list.Count > 1)
                element.Margin = list[1];
        }
    }

    /// <summary>Thicknesses written as "l,t,r,b;l,t,r,b".</summary>
    [TypeConverter(typeof(ThicknessListConverter))]
    public sealed class ThicknessList : List<Thickness> { }

    public sealed class ThicknessListConverter : TypeConverter
    {
        /// <summary>
        /// Only strings convert, which is the form XAML attribute values take.
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var list = new ThicknessList();
            var converter = new ThicknessConverter();
            // Empty parts are dropped, so a trailing ';' is allowed. Each part is trimmed and
            // parsed with the invariant culture, and one bad part makes the whole conversion
            // throw.
            list.AddRange(((string)value).Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(t => (Thickness)converter.ConvertFromInvariantString(t.Trim())));
            return list;
        }
    }
}
